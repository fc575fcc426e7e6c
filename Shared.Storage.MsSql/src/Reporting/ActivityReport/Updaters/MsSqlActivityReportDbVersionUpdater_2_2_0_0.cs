namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

    public class MsSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
        }
    }
}
