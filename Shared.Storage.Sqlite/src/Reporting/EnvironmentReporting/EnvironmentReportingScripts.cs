using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.Reporting.EnvironmentReporting;

/// <summary>
/// Schema script of the environment report tables, read once from embedded resources.
/// </summary>
public static class EnvironmentReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.EnvironmentReporting.Scripts.V1_0_0_0.sql");
}
