/*
 * Holds the SQL text for each activity-report schema version as static strings. Each string is
 * read once through ResourceHelper.GetStringResource, using a path under
 * Reporting.ActivityReport.Scripts whose file name matches the field name. The _Drop and
 * _GroupReportDrop entries sit beside the versions they share a number with. Every field is set by
 * the type initializer, so an exception from any one lookup surfaces as a
 * TypeInitializationException and leaves the whole class unusable.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
    public static class ActivityReportDbScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0.sql");

        public static readonly string V1_0_0_0_GroupReportDrop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0_GroupReportDrop.sql");
        
        public static readonly string V1_0_1_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0.sql");
        
        public static readonly string V1_0_1_0_Drop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0_Drop.sql");

        public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_0_0_0.sql");
        
        public static readonly string V2_1_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_1_0_0.sql");
        
        public static readonly string V2_2_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_2_0_0.sql");
        
        public static readonly string V2_3_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_3_0_0.sql");

        public static readonly string V2_4_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_4_0_0.sql");

        public static readonly string V2_5_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_5_0_0.sql");

        /// <summary>
        /// Highest version among these fields; a new script would follow the same field-name and
        /// resource-path pattern.
        /// </summary>
        public static readonly string V2_6_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_6_0_0.sql");
    }
}
