using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters;

public class SqliteActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
{
    /// <summary>
    /// The whole hours between the start hour and the hour of the last second.
    /// </summary>
    private const string HourCountSql =
        "cast(round((julianday(strftime('%Y-%m-%d %H:00:00', EndLocalTime, '-1 seconds')) - julianday(strftime('%Y-%m-%d %H:00:00', StartLocalTime))) * 24) as integer)";

    public SqliteActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
    {
        UpgradeScript = upgradeScript;

        // The table is emptied first so the rebuild below does not add duplicate rows.
        DeleteTableContentsScript = "delete from Ar_ActivityByHour";

        // The single insert covers activities that touch at most two hours. The start hour is
        // always added, and the end hour is added only when it is exactly one hour after the
        // start. For example, 10:30–11:15 gives hours 10 and 11, while 10:30–11:00 gives only hour
        // 10 because the end is moved back one second. Activities inside one hour give only the
        // start row.
        CreateGetInsertAllSingleHourActivitiesScript =
            "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
            " select ReportId, strftime('%Y-%m-%d %H:00:00', StartLocalTime) as Hour, ActivityId" +
            " from Ar_Activity" +
            " union all" +
            //If EndLocalTime is at the hour boundary, it should not be included
            $" select ReportId, strftime('%Y-%m-%d %H:00:00', EndLocalTime, '-1 seconds') as Hour, ActivityId" +
            " from Ar_Activity" +
            " where " + HourCountSql + " = 1";
        // Returns activities that span more than two hours, one batch at a time, so the base class
        // can fill in the hours in between. The hour count is days × 24 plus hours between the
        // truncated start and end.
        CreateGetScript = batchSize =>
            @"select StartLocalTime, EndLocalTime, ActivityId " +
            @"from Ar_Activity " +
            @"where ReportId=@ReportId and ActivityId > @LastActivityId " +
            $@"and {HourCountSql} > 1 " +
            @"order by ActivityId limit " + batchSize;
    }
}
