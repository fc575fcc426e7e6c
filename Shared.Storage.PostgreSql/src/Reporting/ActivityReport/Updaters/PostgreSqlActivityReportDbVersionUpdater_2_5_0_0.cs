/*
 * Supplies the PostgreSQL queries behind schema step 2.5.0.0. One query fetches a single edge
 * activity of a report. The other fetches a per-timeline sample of activities, built only when the
 * server supports LATERAL joins.
 */
using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport.Updaters;

public class PostgreSqlActivityReportDbVersionUpdater_2_5_0_0 : SqlActivityReportDbVersionUpdater_2_5_0_0
{
    public PostgreSqlActivityReportDbVersionUpdater_2_5_0_0(string upgradeScript)
        : base(upgradeScript)
    {
    }

    /// <summary>
    /// Returns one row for the report: the earliest start for Asc, or the latest end for Desc, with
    /// ActivityId breaking ties.
    /// </summary>
    protected override string GetActivitySql(ActivityQuery query)
    {
        // A null IsActive counts as active.
        var where = query.OnlyActive
            ? "and (IsActive = true or IsActive is null) "
            : "";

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

    /// <summary>
    /// Returns null when the server is older than 9.3, because LATERAL joins first appear in
    /// PostgreSQL 9.3.
    /// </summary>
    protected override string GetActivitiesSql(
        IDatabaseQueryable queryable,
        int sampleSize,
        ActivityOrder activityOrder)
    {
        var serverVersion = GetPostgreSqlVersion(queryable);
        var minimalVersion = new Version(9, 3);
        // If the version text cannot be parsed, serverVersion is null, which compares below any
        // Version, so null is returned as well.
        if (serverVersion < minimalVersion)
        {
            return null;
        }

        var orderBys = activityOrder switch
        {
            ActivityOrder.Asc => "a.StartLocalTime",
            ActivityOrder.Desc => "a.EndLocalTime desc",
            _ => throw new ArgumentOutOfRangeException(nameof(activityOrder), activityOrder, null)
        };

        // For each Ar_Timeline row, takes up to sampleSize activities of its report in the chosen
        // order. For example, 3 timeline rows with sampleSize 5 give at most 15 rows.
        return
            "select l.* from Ar_Timeline t, lateral (" +
            "  select a.ReportId, a.ActivityId, a.StartLocalTime, a.StartUtcTime, " +
            "         a.EndLocalTime, a.EndUtcTime, a.IsActive" +
            "   from Ar_Activity a " +
            $" where a.ReportId = t.ReportId order by {orderBys} limit {sampleSize}) l";
    }

    private Version GetPostgreSqlVersion(IDatabaseQueryable queryable)
    {
        // Blocks on the async query through Result.
        Version.TryParse(queryable
            .ExecuteScalarAsync("show server_version", CancellationToken.None)
            .Result
            ?.ToString(), out Version result);
        return result;
    }
}
