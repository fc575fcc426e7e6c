namespace Shared.Storage.MsSql.Reporting.ActivityReport.Updaters
{
    using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

    public class MsSqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
    {
        public MsSqlActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            // The table is emptied first, so rerunning the rebuild does not duplicate rows.
            DeleteTableContentsScript = "truncate table Ar_ActivityByHour";
            // An end time is reduced by 1s before bucketing. Example: 10:30–11:20 gives hours 10
            // and 11, a difference of 1, so rows go to 10:00 and 11:00. 10:30–11:00 gives hours 10
            // and 10, so only the 10:00 row from the first select is added.
            CreateGetInsertAllSingleHourActivitiesScript =
                "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) (" +
                " select ReportId, dateadd(hh, datediff(hh, 0, StartLocalTime), 0) Hour, ActivityId" +
                " from Ar_Activity" +
                " union all" +
                " select ReportId, dateadd(hh, datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)), 0) Hour, ActivityId" +
                " from Ar_Activity" +
                " where datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)) - datediff(hh, 0, StartLocalTime) = 1" +
                " )";
            // Selects only activities covering more than two hour buckets, paged per report by
            // ActivityId, for the updater to expand.
            CreateGetScript = batchSize =>
                $"select top {batchSize} StartLocalTime, EndLocalTime, ActivityId " +
                "from Ar_Activity where ReportId=@ReportId and ActivityId > @LastActivityId " +
                "and datediff(hh, 0, DATEADD (ss, -1, EndLocalTime)) - datediff(hh, 0, StartLocalTime) > 1 " +
                "order by ActivityId";
        }
    }
}
