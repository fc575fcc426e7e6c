using Oblatix.CyveTor.Shared;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport;

/// <summary>
/// Versioned schema scripts for the activity report, read from embedded resources when the type
/// is first used. "{tablePrefix}" stands for the table prefix.
/// </summary>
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
    public static readonly string V2_6_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_6_0_0.sql");
}
