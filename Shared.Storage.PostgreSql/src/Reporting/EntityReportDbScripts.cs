/*
 * Loads the reporting schema's SQL scripts once, through ResourceHelper, into static string
 * fields: the version 1 create and drop scripts and the version 2 script.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.PostgreSql.Reporting;

public static class EntityReportDbScripts
{
    public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0.sql");
    public static readonly string V1_0_0_0_Drop = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0_Drop.sql");
    public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V2_0_0_0.sql");
}
