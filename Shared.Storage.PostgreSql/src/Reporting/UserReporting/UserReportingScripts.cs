using Oblatix.CyveTor.Shared;

namespace Shared.Storage.PostgreSql.Reporting.UserReporting;

/// <summary>
/// Schema script of the user report tables, read once from embedded resources.
/// </summary>
public static class UserReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.UserReporting.Scripts.V1_0_0_0.sql");
}
