namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

    public class MsSqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_3_0_0(string upgradeScript)
        {
            CreateGetScript = batchSize => $"select top {batchSize} ReportId, GroupId, Name, Other from Ar_Group where ReportId=@ReportId and GroupId>@LastGroupId " + "order by GroupId";
            UpgradeScript = upgradeScript;
            // Cuts UpperKey to its first 400 characters in both tables. The two statements run as
            // one batch, separated by a semicolon.
            PatchUpperKeyScript = "update Ar_CommonGroup set UpperKey = left(UpperKey, 400);" + "update Ar_CommonGroupList set UpperKey = left(UpperKey, 400)";
        }
    }
}
