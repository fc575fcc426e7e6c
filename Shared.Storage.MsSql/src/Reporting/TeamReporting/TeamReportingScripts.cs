using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Reporting.TeamReporting
{
    public static class TeamReportingScripts
    {
        /// <summary>
        /// Schema script for team reporting, read once from embedded resources.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.TeamReporting.Scripts.V1_0_0_0.sql");
    }
}
