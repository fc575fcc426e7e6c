using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Reporting.CategoryReporting
{
    public static class CategoryReportingScripts
    {
        /// <summary>
        /// Schema script for category reporting, read once from embedded resources.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.CategoryReporting.Scripts.V1_0_0_0.sql");
    }
}
