using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters;

public class SqliteActivityReportDbVersionUpdater_2_6_0_0 : SqlActivityReportDbVersionUpdater_2_6_0_0
{
    public SqliteActivityReportDbVersionUpdater_2_6_0_0(string keyColumnName, string upgradeScript)
        : base(keyColumnName, upgradeScript)
    {
    }
}
