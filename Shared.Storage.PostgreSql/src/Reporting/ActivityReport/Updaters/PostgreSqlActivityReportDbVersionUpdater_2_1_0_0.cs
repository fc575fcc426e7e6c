using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;

public class PostgreSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
{
    public PostgreSqlActivityReportDbVersionUpdater_2_1_0_0(string upgradeScript)
    {
        // Keyset paging: each batch holds at most batchSize rows with CommonId greater than
        // @LastCommonId, in ascending order.
        CreateGetScript = (batchSize, tableName) =>
            $"select CommonId, Key from {tableName} where CommonId > @LastCommonId order by CommonId limit {batchSize}";
        UpgradeScript = upgradeScript;
    }
}
