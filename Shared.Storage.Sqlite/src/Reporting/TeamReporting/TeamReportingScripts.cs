using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Sqlite.Reporting.TeamReporting;

/// <summary>
/// Schema script of the team report tables, read once from embedded resources.
/// </summary>
public static class TeamReportingScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.TeamReporting.Scripts.V1_0_0_0.sql");
}
