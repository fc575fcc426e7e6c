using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Reporting.EnvironmentReporting
{
    public static class EnvironmentReportingScripts
    {
        /// <summary>
        /// Schema script for environment reporting, read once from embedded resources.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.EnvironmentReporting.Scripts.V1_0_0_0.sql");
    }
}
