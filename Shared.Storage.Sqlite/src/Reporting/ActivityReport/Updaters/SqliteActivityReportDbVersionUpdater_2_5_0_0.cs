using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters;

public class SqliteActivityReportDbVersionUpdater_2_5_0_0 : SqlActivityReportDbVersionUpdater_2_5_0_0
{
    public SqliteActivityReportDbVersionUpdater_2_5_0_0(string upgradeScript)
        : base(upgradeScript)
    {
    }

    protected override string GetActivitySql(ActivityQuery query)
    {
        // When only active activities are asked for, rows where IsActive is null are still counted
        // as active.
        var where = query.OnlyActive
            ? "and (IsActive = true or IsActive is null) "
            : "";

        // ActivityId breaks ties so the single row returned is always the same one when times are
        // equal.
        var orderBy = query.Order switch
        {
            ActivityOrder.Asc => "StartLocalTime, ActivityId",
            ActivityOrder.Desc => "EndLocalTime desc, ActivityId desc",
            _ => throw new ArgumentOutOfRangeException(nameof(query.Order), query.Order, null)
        };

        return
            $"select ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive from Ar_Activity where Reportid = @ReportId " +
            where +
            $"order by {orderBy} limit 1";
    }

    protected override string GetActivitiesSql(
        IDatabaseQueryable queryable,
        int sampleSize,
        ActivityOrder activityOrder)
    {
        var orderBys = activityOrder switch
        {
            ActivityOrder.Asc => "a.StartLocalTime",
            ActivityOrder.Desc => "a.EndLocalTime desc",
            _ => throw new ArgumentOutOfRangeException(nameof(activityOrder), activityOrder, null)
        };

        // For each timeline, the row numbers take up to sampleSize of its report's activities,
        // ordered by start time ascending or by end time descending.
        return
            "select l.ReportId, l.ActivityId, l.StartLocalTime, l.StartUtcTime, l.EndLocalTime, l.EndUtcTime, l.IsActive from (" +
            "  select a.ReportId, a.ActivityId, a.StartLocalTime, a.StartUtcTime, " +
            "         a.EndLocalTime, a.EndUtcTime, a.IsActive, " +
            $"        row_number() over (partition by a.ReportId order by {orderBys}) RowNumber" +
            "   from Ar_Timeline t join Ar_Activity a on a.ReportId = t.ReportId) l " +
            $"where l.RowNumber <= {sampleSize}";
    }
}
