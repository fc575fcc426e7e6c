namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

    public class MsSqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_1_0_0(string upgradeScript)
        {
            // Keyset paging: each batch begins after @LastCommonId, so with ordering by CommonId
            // every row is read exactly once.
            CreateGetScript = (batchSize, tableName) => $"select top {batchSize} CommonId, [Key] from {tableName} where CommonId > @LastCommonId order by CommonId";
            UpgradeScript = upgradeScript;
        }
    }
}
