using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.Reporting.CategoryReporting;

/// <summary>
/// Schema script of the category report tables, read once from embedded resources.
/// </summary>
public static class CategoryReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.CategoryReporting.Scripts.V1_0_0_0.sql");
}
