using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;

public class PostgreSqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
{
    public PostgreSqlActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
    {
        UpgradeScript = upgradeScript;
    }
}
