using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    public class MsSqlActivityReportDbVersionUpdater_2_6_0_0 : SqlActivityReportDbVersionUpdater_2_6_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_6_0_0(string keyColumnName, string upgradeScript)
            : base(keyColumnName, upgradeScript)
        {
        }
    }
}
