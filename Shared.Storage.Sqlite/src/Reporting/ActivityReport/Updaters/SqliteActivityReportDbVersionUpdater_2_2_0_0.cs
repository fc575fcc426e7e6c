using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters;

public class SqliteActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
{
    public SqliteActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
    {
        UpgradeScript = upgradeScript;
    }
}
