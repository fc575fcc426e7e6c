/*
 * Supplies the PostgreSQL group-paging query, upgrade script and key-truncation script for schema
 * step 2.3.0.0.
 */
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;

public class PostgreSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
{
    public PostgreSqlActivityReportDbVersionUpdater_2_3_0_0(string upgradeScript)
    {
        // Pages the groups of one report by GroupId after @LastGroupId, at most batchSize rows per
        // batch.
        CreateGetScript = batchSize =>
            $"select ReportId, GroupId, Name, Other " +
            $"from Ar_Group " +
            $"where ReportId=@ReportId and GroupId>@LastGroupId " +
            $"order by GroupId limit {batchSize}";
        UpgradeScript = upgradeScript;
        // Cuts UpperKey to its first 400 characters in both tables. A 450-character key becomes
        // 400; shorter keys stay the same.
        PatchUpperKeyScript =
            "update Ar_CommonGroup set UpperKey = left(UpperKey, 400);" +
            "update Ar_CommonGroupList set UpperKey = left(UpperKey, 400)";
    }
}
