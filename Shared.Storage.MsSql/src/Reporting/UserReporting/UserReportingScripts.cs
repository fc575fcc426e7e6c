using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Reporting.UserReporting
{
    public static class UserReportingScripts
    {
        /// <summary>
        /// Schema script for user reporting, read once from embedded resources.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.UserReporting.Scripts.V1_0_0_0.sql");
    }
}
