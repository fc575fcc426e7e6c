/*
 * Builds PostgreSQL command text for an activity report store and runs none of it. The store holds
 * activities, a per-hour index of activities, timeline summaries, shared group and group-list
 * entries, and per-group time totals kept in tables split by time grouping. Callers bind the
 * @-named parameters; most methods take parameter names without the @ and add it here. Table names
 * come from TablePrefix, with group time table names resolved through ActivityReportTables. Range
 * reads choose between the hour index and a direct overlap scan by span, and date bucketing shifts
 * hours by a DayStartShift before truncating.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using ActivityReader = Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using ReportQueries = Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using System.Globalization;
using System.Text;

namespace Shared.Storage.PostgreSql.Reporting.ActivityReport;

public class PostgreSqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
{
    /// <summary>
    /// Week-bucketing SQL templates keyed by first day of week, filled once in the constructor;
    /// GetDateSql formats them with an hour count as {0} and the day start shift as {1}.
    /// </summary>
    private readonly Dictionary<DayOfWeek, string> _weekSql;
    /// <summary>
    /// Prefix shared by every activity report table name built here, including the table
    /// definitions and the names passed to ActivityReportTables.
    /// </summary>
    public static readonly string TablePrefix = "Ar_";

    public SqlConnectionInfo ConnectionInfo { get; }
    public DbTable ActivityTable { get; }
    public DbTable TimelineSummaryTable { get; } = ActivityReportTables.TimelineSummaryTable(TablePrefix);
    public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);
    public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

    public PostgreSqlActivityReportDatabaseProvider(
        IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Only the reporting connection is read; a missing connection string stops construction,
        // so no provider exists without one.
        var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Reporting);
        if (connectionInfo.ConnectionString == null) throw new InvalidOperationException("Sql Server connection string missing at activityReport.database.connectionString");
            
        ConnectionInfo = connectionInfo;
            
        ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);

        // Each template computes hours since 1900-01-01 minus the shift, rounds down to whole
        // 168-hour weeks measured from a per-day offset, and adds them back to 1900-01-01, which
        // was a Monday. The offset is ((7 - d) / 7 * 7 + d - 1) * 24 hours: Monday (d = 1) gives
        // (0 + 0) * 24 = 0, Saturday (d = 6) gives 5 * 24 = 120, and Sunday (d = 0) gives (7 - 1)
        // * 24 = 144, so Sunday-first weeks begin on 1900-01-07 and the weeks after it.
        _weekSql = 0
            .Through(7)
            .ToDictionary(
                d => (DayOfWeek)d,
                d => @$"('1900-01-01'::date + interval '1 hour' *({string.Format("(({{0}} - {{1}}) - {0}) / 168 * 168 + {0})", ((7 - d) / 7 * 7 + d - 1) * 24)})");
    }

    /// <summary>
    /// Rewrites every mutable column of one activity, keyed by ReportId and ActivityId; SourceId is
    /// not in the set list and keeps its stored value.
    /// </summary>
    public string UpdateActivitySql() => $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, " +
                                         $"CommonGroupId = @CommonGroupId, GroupListId = @GroupListId, CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, " +
                                         $"IsBillable= @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, " +
                                         $"EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence," +
                                         $"CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                                         "where ReportId = @ReportId and ActivityId = @ActivityId";

    /// <summary>
    /// Renames every activity of one group list in one report and sets its billable flag, so all
    /// activities sharing a GroupListId keep one name.
    /// </summary>
    public string UpdateActivityNamesSql() => $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";

    /// <summary>
    /// Points every activity of one group at a new shared group id; the list-level counterpart
    /// below does the same for group lists.
    /// </summary>
    public string UpdateActivityCommonGroupIdsSql() => $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";

    public string UpdateActivityCommonGroupListIdsSql() =>
        $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";

    public string DeleteActivitySql() => $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";

    /// <summary>
    /// Drops activities that ended at or before the cut-off; ones still running across it are
    /// handled by UpdateActivityWhereStartTimeBeforeMinTimeSql.
    /// </summary>
    public string DeleteActivityWhereEndTimeBeforeMinTimeSql() => $"delete from {TablePrefix}Activity where ReportId = @ReportId and EndLocalTime <= @minTime";

    /// <summary>
    /// Trims the per-hour index by Hour rather than by activity end, so hour rows before the
    /// cut-off go even when their activity survives.
    /// </summary>
    public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql() => $"delete from {TablePrefix}ActivityByHour where ReportId = @ReportId and Hour < @minTime";

    public string UpdateActivityWhereStartTimeBeforeMinTimeSql() =>
        $"update {TablePrefix}Activity set StartLocalTime = @minTime, StartUtcTime = (@minTime + age(StartUtcTime, StartLocalTime)) " +
        "where ReportId = @ReportId and StartLocalTime < @minTime and EndLocalTime > @minTime";

    /// <summary>
    /// Overwrites the whole timeline summary row of one report: first and last activity overall and
    /// first and last active activity, each with its id, local time and UTC time.
    /// </summary>
    public string UpdateTimelineSummarySql() =>
        $"update {TablePrefix}TimelineSummary set StartActivityId = @StartActivityId, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime," +
        " EndActivityId = @EndActivityId, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, ActiveStartActivityId = @ActiveStartActivityId, ActiveStartLocalTime = @ActiveStartLocalTime," +
        " ActiveStartUtcTime = @ActiveStartUtcTime, ActiveEndActivityId = @ActiveEndActivityId, ActiveEndLocalTime = @ActiveEndLocalTime, ActiveEndUtcTime = @ActiveEndUtcTime" +
        " where ReportId = @ReportId";

    public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType) =>
        $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType)} " +
        "where ReportId = @ReportId and Hour < @minTime";

    public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType) => 
        $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
        "where ReportId = @ReportId and \"hour\" < @minTimeYear";

    public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType) => 
        $"update {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
        $"set TotalSeconds = {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.TotalSeconds - t1.TotalSeconds " +
        $"from (select ReportId, \"hour\", DayOfWeek, CommonId, sum(TotalSeconds) TotalSeconds " +
        "from (select ReportId, (@minTimeYear::date + \"hour\"::time)\"hour\", ((extract(epoch from \"hour\" - '1900-01-01'::timestamp) / 3600 + 16646280) / 24 + 1)::bigint % 7 DayOfWeek, " +
        "CommonId, TotalSeconds " +
        $"from {GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType)} " +
        "where ReportId = @ReportId and \"hour\" < @minTime and \"hour\" >= @minTimeYear) t2 " +
        "group by ReportId, \"hour\", DayOfWeek, CommonId) t1 where " +
        $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.\"hour\" = t1.\"hour\" and " +
        $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.CommonId = t1.CommonId and " +
        $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.DayOfWeek = t1.DayOfWeek and " +
        $"{GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.ReportId = t1.ReportId";

    public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType) => 
        $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
        $"where ReportId = @ReportId and TotalSeconds = 0";

    /// <summary>
    /// The three garbage commands pass a table name and a key column to the shared helper, which
    /// produces the statement text.
    /// </summary>
    public string CollectActivityGarbageSql() => PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");

    public string CollectActivityByHourGarbageSql() => PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix), "Hour");

    public string CollectTimelineSummaryGarbageSql() =>
        PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}TimelineSummary", "ReportId");

    /// <summary>
    /// Single activity by report and id, with the full column list that the other activity reads
    /// also return.
    /// </summary>
    public string GetActivitySql() =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";

    /// <summary>
    /// Returns at most one activity: the earliest by start time, or the latest by end time for any
    /// other order field. ActivityId breaks ties in the same direction. With onlyActive, activities
    /// whose IsActive is null count as active.
    /// </summary>
    public string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order) =>
        $"select ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive from {TablePrefix}Activity where ReportId = @ReportId " +
        $"{(onlyActive ? "and (IsActive = true or IsActive is null) " : "")}" +
        $"{(order.Field == ActivityField.StartTime ? "order by StartLocalTime, ActivityId " : "order by EndLocalTime desc, ActivityId desc ")}" +
        "limit 1";

    public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, ActivityReader.EnumerateActivitiesOrder? order = null)
    {
        if (fromTime != null && toTime != null)
        {
            var range = toTime.Value.Subtract(fromTime.Value).Duration();
            if (range <= TimeSpan.FromDays(10))
            {
                return $"select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, " +
                       $"a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other " +
                       $"from (" +
                       $"    select distinct ReportId, ActivityId " +
                       $"    from {Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                       $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"        and ah.Hour between @FromHour and @ToHour " +
                       $") ah " +
                       $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                       (order == null ? "" : "order by " + (order.Field == ActivityReader.EnumerateActivitiesOrderField.StartTime ? "StartLocalTime" : "EndLocalTime") +
                                             (order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc"));
            }
        }

        return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
               $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
               $"from {TablePrefix}Activity  " +
               $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
               $"{(toTime != null ? "and StartLocalTime < @ToTime " : string.Empty)}" +
               $"{(fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty)}" +
               $"{(order == null ? "" : "order by " + (order.Field == ActivityReader.EnumerateActivitiesOrderField.StartTime ? "StartLocalTime" : "EndLocalTime") + (order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc"))}";
    }

    public string GetProductivityActivitiesSql(IEnumerable<int> reportIds)
    {
        var sql = new StringBuilder();
        sql.AppendLine($"with ReportIds as (select unnest(array[{string.Join(",", reportIds)}]) as ReportId)");
        sql.AppendLine($"select a.CommonGroupId, a.StartLocalTime, a.EndLocalTime from {TablePrefix}Activity a");
        sql.AppendLine("join ReportIds r on r.ReportId = a.ReportId");
        sql.AppendLine("where a.StartLocalTime < @ToTime and a.EndLocalTime > @FromTime");
        return sql.ToString();
    }

    /// <summary>
    /// Looks up shared groups by id the same way, with the ids written as an array literal and
    /// joined rather than bound.
    /// </summary>
    public string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds)
    {
        var sql = new StringBuilder();
        sql.AppendLine($"with CommonIds as (select unnest(array[{string.Join(",", commonGroupIds)}]) as CommonId)");
        sql.AppendLine($"select cg.CommonId, cg.ReportGroupType, cg.Key from {TablePrefix}CommonGroup cg");
        sql.AppendLine("join CommonIds i on i.CommonId = cg.CommonId");
        return sql.ToString();
    }

    public string GetLastCreatedActivitiesSql() =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from Ar_Activity where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";

    /// <summary>
    /// The caller names the group id parameter and, optionally, an upper ActivityId bound
    /// parameter; without the bound every activity of the group is returned.
    /// </summary>
    public string GetActivityIdStartEndByGroupIdSql(string groupIdParameter, string? maxActivityIdParameter) =>
        $"select ActivityId, StartLocalTime, EndLocalTime from {TablePrefix}Activity " +
        $"where ReportId = @ReportId and GroupId=@{groupIdParameter}" +
        (maxActivityIdParameter != null ? $" and ActivityId <= @{maxActivityIdParameter}" : string.Empty);

    /// <summary>
    /// Each id is its own parameter, so the statement text grows with the list and the caller binds
    /// one value per name.
    /// </summary>
    public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters) =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from {TablePrefix}Activity  " +
        $"where ReportId = @ReportId and ActivityId in ({string.Join(", ", activityIdParameters.Select(p => "@" + p))})";

    public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters) =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from {TablePrefix}Activity  " +
        $"where ReportId = @ReportId and GroupId in ({string.Join(", ", groupIdParameters.Select(p => "@" + p))})";

    public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters) =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from {TablePrefix}Activity  " +
        $"where ReportId = @ReportId and GroupListId in ({string.Join(", ", groupListIdParameters.Select(p => "@" + p))})";

    public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
    {
        var range = toTime.Subtract(fromTime).Duration();
        if (range <= TimeSpan.FromDays(10))
        {
            return $"select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime from (" +
                   $"    select distinct ReportId, ActivityId " +
                   $"    from {Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                   $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                   $"        and ah.Hour between @FromHour and @ToHour " +
                   $") ah " +
                   $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
        }

        return $"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
               $"from {TablePrefix}Activity " +
               $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
               $"and StartLocalTime < @ToTime and EndLocalTime > @FromTime";
    }

    /// <summary>
    /// Same two paths as GetActivitiesSql, returning only the group ids, active flag and times;
    /// either bound may be null, which forces the scan path and drops that bound's test.
    /// </summary>
    public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
    {
        if (fromTime != null && toTime != null)
        {
            var range = toTime.Value.Subtract(fromTime.Value).Duration();
            if (range <= TimeSpan.FromDays(10))
            {
                return $"select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime " +
                       $"from (" +
                       $"    select distinct ReportId, ActivityId " +
                       $"    from {Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                       $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                       $"        and ah.Hour between @FromHour and @ToHour " +
                       $") ah " +
                       $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
        }

        return $"select ReportId, GroupId, CommonGroupId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime " +
               $"from {TablePrefix}Activity  " +
               $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
               $"{(toTime != null ? "and StartLocalTime < @ToTime " : string.Empty)}" +
               $"{(fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty)}";
    }

    /// <summary>
    /// Reads the precomputed bounds from the timeline summary instead of scanning activities;
    /// onlyActive picks the active start and end columns in place of the overall ones.
    /// </summary>
    public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
    {
        if (onlyActive)
        {
            return "select ReportId, ActiveStartLocalTime, ActiveEndLocalTime from " + TablePrefix + "TimelineSummary " +
                   "where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") ";
        }
        else
        {
            return "select ReportId, StartLocalTime, EndLocalTime from " + TablePrefix + "TimelineSummary " +
                   "where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") ";
        }
    }

    /// <summary>
    /// Earliest start and latest end per report, computed from activities. A null list of shared
    /// group-list ids applies no filter, and inverse turns the match into an exclusion. A report
    /// with no matching activities returns no row.
    /// </summary>
    public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string>? commonIdParameters, bool inverse)
    {
        var commonCondition = commonIdParameters == null
            ? string.Empty
            : $"and CommonGroupListId {(inverse ? "not " : "")}in ({string.Join(",", commonIdParameters.Select(p => "@" + p))}) ";

        return $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
               $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
               commonCondition +
               $"group by ReportId";
    }

    public string GetTimelineSummarySql() =>
        $"select ReportId, StartActivityId, StartLocalTime, StartUtcTime, EndActivityId, EndLocalTime, EndUtcTime, ActiveStartActivityId, ActiveStartLocalTime, " +
        $"ActiveStartUtcTime, ActiveEndActivityId, ActiveEndLocalTime, ActiveEndUtcTime from {TablePrefix}TimelineSummary where ReportId = @ReportId";

    /// <summary>
    /// One row per distinct report, group list, name and notes, with the highest change sequence of
    /// that combination; a group list whose activities carry differing names or notes yields one
    /// row per variant.
    /// </summary>
    public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters) =>
        $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange from {TablePrefix}Activity " +
        $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
        $"group by ReportId, GroupListId, Name, Notes";

    public string GetUsedGroupListIdsSql() => $"select distinct GroupListId from {TablePrefix}Activity  where ReportId = @ReportId ";

    /// <summary>
    /// Definition of the per-hour activity index whose name the range queries above read through
    /// GetActivityTimeTableName.
    /// </summary>
    public DbTable ActivityTimeTableByHour() => ActivityReportTables.ActivityTimeTable(TablePrefix);

    public string DeleteActivityTimeByHourSql(int? queryIndex) =>
        $"delete from {Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix)} " +
        $"where ReportId = @ReportId{queryIndex} and " +
        $"Hour = @Hour{queryIndex} and " +
        $"ActivityId = @ActivityId{queryIndex}";

    public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters) =>
        $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
        $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";

    /// <summary>
    /// Icon columns are written only when their flag is set, so a false flag leaves the stored icon
    /// as it is; queryIndex suffixes every parameter as in DeleteActivityTimeByHourSql.
    /// </summary>
    public string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32) =>
        $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
        $"GroupType = @GroupType{queryIndex}, Key = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
        $"{(updateIcon16 ? $"Icon16 = @Icon16{queryIndex}, " : "")}" +
        $"{(updateIcon32 ? $"Icon32 = @Icon32{queryIndex}, " : "")}" +
        $"IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
        $"where CommonId = @CommonId{queryIndex}";

    /// <summary>
    /// Deletes shared groups that no per-report group row references, matching on ReportGroupType
    /// and KeyHash through a left join whose null side marks the orphans.
    /// </summary>
    public string ColllectCommonGroupGarbageSql() =>
        $"delete from {TablePrefix}CommonGroup where CommonId in " +
        $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
        $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
        "where gtg.ReportGroupType is null)";

    public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters) =>
        $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
        $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";

    /// <summary>
    /// Pairs each group list of one report with its shared group-list id.
    /// </summary>
    public string GetCommonGroupListIdMapSql() => $"select CommonId, GroupListId from {TablePrefix}GroupList where ReportId = @ReportId ";

    public string GetGroupListUsageCountSql() => $"select GroupListId, count(*) from {TablePrefix}Activity where ReportId = @ReportId group by GroupListId";

    /// <summary>
    /// Per shared group-list id, the latest hour and total seconds recorded in the day-grouped
    /// tag-list table for one report.
    /// </summary>
    public string GetCommonGroupListUsageTimeSummarySql() => $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay where ReportId = @ReportId group by CommonId";

    public string UpdateCommonGroupListSql() =>
        $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey " +
        " where CommonId = @CommonId";

    /// <summary>
    /// Same orphan sweep for shared group lists, matched against per-report group lists.
    /// </summary>
    public string CollectCommonGroupListGarbageSql() =>
        $"delete from {TablePrefix}CommonGroupList where CommonId in " +
        $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
        $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
        "where gtgl.ReportGroupType is null)";

    public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);

    public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters) =>
        $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
        $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
        $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
        $"and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))})";

    public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
        $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
        $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
        $"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
        "where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";

    /// <summary>
    /// Unlike its neighbours, this writes every value into the text as a literal. The hour uses
    /// invariant formatting, so 5 March 2024 14:00 becomes '2024-03-05 14:00:00' whatever the
    /// culture, and a null dayOfWeek adds no day-of-week test.
    /// </summary>
    public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId) =>
        DbQuery.Create($"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                       $"where ReportId = {reportId} and  " +
                       $"Hour = '{hour.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
                       $"CommonId = {commonId}");

    public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex) =>
        $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
        $"where ReportId = @ReportId{queryIndex} and " +
        $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", columnPostfix1: queryIndex?.ToString())} and " +
        $"CommonId = @CommonId{queryIndex}";

    /// <summary>
    /// Clears every row of one shared id in one report, at any hour.
    /// </summary>
    public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
        "where ReportId = @ReportId and CommonId = @CommonId";

    public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters) =>
        $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
        $"where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) {GetDayOfWeekCondition(timeTableRule, "@")} " +
        $"and CommonId = @CommonId";

    public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType) =>
        $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
        $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
        $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
        $"where ReportId = @ReportId and CommonId = @OldCommonId";

    /// <summary>
    /// Renames the shared id in place within one table; hours where the new id already has a row
    /// are the ones GetGroupTimeDuplicatesSql lists.
    /// </summary>
    public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set CommonId = @NewCommonId " +
        "where ReportId = @ReportId and CommonId = @OldCommonId";

    public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql(GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");

    /// <summary>
    /// Each key-start parameter becomes one UpperKey LIKE test, ORed together, so the caller
    /// supplies the match patterns as parameter values.
    /// </summary>
    public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters) =>
        $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
        $"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";

    public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters) =>
        $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
        $"join ( " +
        $"  select gl.CommonId, max(gl.ReportId) ReportId " +
        $"  from {TablePrefix}GroupList gl " +
        $"   join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
        $"   join {TablePrefix}CommonGroupList cgl on gl.CommonId = cgl.CommonId " +
        $"  where t.OwnerId = @UserId and cgl.ReportGroupType = @ReportGroupType " +
        $"   and ({string.Join(" or ", keyStartParameters.Select(p => $"cgl.UpperKey like @{p}"))}) " +
        $"   group by gl.CommonId) t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";

    /// <summary>
    /// The ids are written into the text as integers rather than bound.
    /// </summary>
    public string GetCommonGroupListSql(IEnumerable<int> commonIds) =>
        $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
        $"where CommonId in ({string.Join(", ", commonIds)})";

    /// <summary>
    /// Same per-user lookup as above, keyed by an integer id list instead of key prefixes.
    /// </summary>
    public string GetUserCommonGroupListSql(IEnumerable<int> commonIds) =>
        $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
        $"join ( " +
        $"  select gl.CommonId, max(gl.ReportId) ReportId " +
        $"  from {TablePrefix}GroupList gl " +
        $"   join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
        $"   where t.OwnerId = @UserId and gl.CommonId in ({string.Join(", ", commonIds)}) " +
        $"   group by gl.CommonId) t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";

    /// <summary>
    /// Sums tag-list seconds per shared id, plus an optional extra grouping column, over a union of
    /// time tables. Each dictionary entry contributes one branch reading TagListBy followed by its
    /// time grouping, with the key's sign text placed directly before TotalSeconds so it can flip
    /// that table's share. Report and shared-id filters sit outside the union, so they apply to
    /// every branch at once.
    /// </summary>
    public string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        int[]? commonIds, int[]? hoursOfDay, DayOfWeek[]? daysOfWeek, DayStartShift dayStartShift)
    {
        var sb = new StringBuilder();

        // An empty groupByColumn groups by CommonId alone; a value such as Date groups by both and
        // must match the alias of the selectColumn, as GetHourOfDayColumnSql produces.
        var groupByColumns = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : $"CommonId, {groupByColumn}";
        sb.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupByColumns}");
        sb.AppendLine("from (");
        bool isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, CommonId, {hourQueryData.Key.HourSign}TotalSeconds");
            if (!string.IsNullOrEmpty(selectColumn))
                sb.Append($", {selectColumn}");
            sb.AppendLine(" from {0} where ", $"{TablePrefix}TagListBy{hourQueryData.Key.TimeGrouping}");

            // The hour-range, hour-of-day and day-of-week conditions are each optional: nulls are
            // dropped and the rest are wrapped in parentheses and joined with and.
            var conditions = new[]
            {
                HourConditionBuilder.GetHourConditions(hourQueryData.Value, false),
                GetHourOfDaySql(hoursOfDay),
                GetDayOfWeekSql(daysOfWeek, dayStartShift)
            };
            sb.AppendLine(string.Join(" and ", conditions.Where(f => f != null).Select(f => $"({f})")));
        }

        sb.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");

        if (commonIds != null)
            sb.AppendLine(" and CommonId in ({0})", string.Join(",", commonIds));

        sb.AppendLine($"group by {groupByColumns}");

        return sb.ToString();
    }

    /// <summary>
    /// Subtracts the shift's hours so early hours count toward the previous day: with Hours = 4,
    /// Tuesday 03:00 becomes Monday 23:00.
    /// </summary>
    private string GetShiftedDateSql(string hourColumn, DayStartShift dayStartShift) => $"({hourColumn} + interval '{-dayStartShift.Hours} hours')";

    public string GetHourOfDayColumnSql(DayStartShift dayStartShift) => $"date_part('hour', {GetShiftedDateSql("Hour", dayStartShift)}) Date";

    /// <summary>
    /// Matches the hour of day on the unshifted Hour, unlike the day-of-week test below.
    /// </summary>
    public string? GetHourOfDaySql(int[]? hoursOfDay) =>
        hoursOfDay == null ? null : $"(date_part('hour', Hour) in ({string.Join(",", hoursOfDay)}))";

    /// <summary>
    /// PostgreSQL's dow numbers Sunday as 0 through Saturday as 6, the same values as .NET
    /// DayOfWeek, so the enum is cast straight to int.
    /// </summary>
    public string? GetDayOfWeekSql(DayOfWeek[]? daysOfWeek, DayStartShift dayStartShift) =>
        daysOfWeek == null ? null : $"extract(dow from {GetShiftedDateSql("Hour", dayStartShift)}) in ({string.Join(",", daysOfWeek.Cast<int>())})";

    /// <summary>
    /// Turns an hour column into the start of its day, week, month or year after applying the day
    /// start shift. Week fills the template for firstDayOfWeek with the integer hours since
    /// 1900-01-01 and the shift's string form. With a Monday start, 1900-01-10 05:00 is 221 hours;
    /// if the shift renders as 0, (221 / 168) * 168 = 168, which is 1900-01-08 00:00, the Monday
    /// before it.
    /// </summary>
    public string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift)
    {
        switch (dateType)
        {
            case ReportQueries.GroupByTime.Day:
                return $"date_trunc('day',{GetShiftedDateSql(hourColumn, dayStartShift)})";
            case ReportQueries.GroupByTime.Week:
                return string.Format(_weekSql[firstDayOfWeek],
                    $"(extract(epoch from ({hourColumn}-'1900-01-01'::date))/3600)::integer",
                    dayStartShift);
            case ReportQueries.GroupByTime.Month:
                return $"date_trunc('Month',{GetShiftedDateSql(hourColumn, dayStartShift)})";
            case ReportQueries.GroupByTime.Year:
                return $"date_trunc('Year',{GetShiftedDateSql(hourColumn, dayStartShift)})";
            default:
                throw new ArgumentOutOfRangeException(nameof(dateType));
        }
    }

    /// <summary>
    /// Key hashes and the group type are written into the text as quoted literals rather than
    /// parameters.
    /// </summary>
    public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType) =>
        $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
        $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h}'"))}) " +
        $"and ReportGroupType = {reportGroupType}";

    /// <summary>
    /// Per shared id, returns the per-report group row from the user's highest ReportId among the
    /// listed key hashes, mirroring GetUserCommonGroupListSql for groups.
    /// </summary>
    public string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType) =>
        $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.Key, g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " +
        $"join ( " +
        $"  select g.CommonId, max(g.ReportId) ReportId " +
        $"  from {TablePrefix}Group g " +
        $"   join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
        $"   where t.OwnerId = @UserId and g.KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h}'"))}) " +
        $"  and ReportGroupType = {reportGroupType}" +
        $"  group by g.CommonId) t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";

    /// <summary>
    /// Total seconds over a union of the group type's time tables, one branch per dictionary entry
    /// with its sign applied to TotalSeconds. GetHourConditions is called with true here because
    /// nothing writes a where of its own after the table name. Report, day-of-week and hour-of-day
    /// filters come from GetQueryFilters on the combined rows.
    /// </summary>
    public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select sum(TotalSeconds) TotalSeconds from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, Hour, {hourQueryData.Key.HourSign}TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t where ");
        sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));

        return sb.ToString();
    }

    /// <summary>
    /// Ranks shared ids by summed seconds, largest first, across the same union. With a filter,
    /// CommonGroup is joined and its name matched case-insensitively as a substring, with single
    /// quotes doubled so the text stays one literal. maxResultCount, when set, becomes the limit.
    /// </summary>
    public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, string? filter)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select t.CommonId, sum(TotalSeconds) TotalSeconds from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, Hour, CommonId, {hourQueryData.Key.HourSign}TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t ");
        if (!string.IsNullOrEmpty(filter))
            sb.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId=t.CommonId");
        sb.AppendLine("where ");
        sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
        if (!string.IsNullOrEmpty(filter))
            sb.AppendLine($"and lower(cg.Name) like lower('%{filter.Replace("'", "''")}%')");
        sb.AppendLine("group by t.CommonId");
        sb.AppendLine("order by TotalSeconds desc");
        if (maxResultCount != null)
            sb.AppendLine($"limit {maxResultCount}");

        return sb.ToString();
    }

    public string GetAdminTopGroupsSql(IReadOnlySet<byte> reportGroupTypes, bool filter, bool timelineOwner)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select t.CommonId, cg.ReportGroupType, cg.Key, cg.Name, cg.Color, cg.Icon16 is not null HasIcon, t.TotalSeconds");
        sb.AppendLine("from (");

        var afterFirst = false;
        foreach (var reportGroupType in reportGroupTypes)
        {
            if (afterFirst)
                sb.AppendLine("union all");

            // Year grouping is fixed here, so these totals come only from the year tables.
            const ActivityReportTimeGrouping timeGrouping = ActivityReportTimeGrouping.Year;
            sb.AppendLine("select gt.CommonId, sum(gt.TotalSeconds) TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(timeGrouping, reportGroupType)} gt");

            if (timelineOwner)
            {
                sb.AppendLine($"join {TablePrefix}Timeline ti on ti.ReportId = gt.ReportId");
                sb.AppendLine("where ti.OwnerId = @TimelineOwnerId");
            }

            sb.AppendLine("group by gt.CommonId");
            afterFirst = true;
        }

        sb.AppendLine(") t");
        sb.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId = t.CommonId");
        if (filter)
            sb.AppendLine("where cg.Name ilike @Filter");
        sb.AppendLine("order by t.TotalSeconds desc");

        return sb.ToString();
    }

    /// <summary>
    /// Always includes the report id filter; the day-of-week and hour-of-day tests are added only
    /// when their arrays are not null.
    /// </summary>
    private string GetQueryFilters(DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, int[] reportIds, DayStartShift dayStartShift)
    {
        var conditions = new[]
        {
            $"ReportId in ({string.Join(",", reportIds)})",
            GetDayOfWeekSql(daysOfWeek, dayStartShift),
            GetHourOfDaySql(hoursOfDay)
        };

        return string.Join(" and ", conditions.Where(f => f != null).Select(f => "(" + f + ")"));
    }

    /// <summary>
    /// Integer ids are written into the text, as in GetCommonGroupListSql.
    /// </summary>
    public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds) =>
        $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32,IsBillable from {TablePrefix}CommonGroup " +
        $"where CommonId in ({string.Join(", ", commonIds)})";

    /// <summary>
    /// Per-user group rows keyed by integer ids: for each id, the row from the user's highest
    /// ReportId.
    /// </summary>
    public string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds) =>
        $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.Key, g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " +
        $"join ( " +
        $"  select g.CommonId, max(g.ReportId) ReportId " +
        $"  from {TablePrefix}Group g " +
        $"   join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
        $"   where t.OwnerId = @UserId and g.CommonId in ({string.Join(", ", commonIds)}) " +
        $"   group by g.CommonId) t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";

    private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType) =>
        Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);

    /// <summary>
    /// entityName completes the shared table name, so Group reads Ar_CommonGroup and GroupList
    /// reads Ar_CommonGroupList; the group type and quoted key hashes are written in as literals.
    /// </summary>
    public string GetCommonIdsSql(string entityName, byte groupType, IEnumerable<string> keyHashes)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"select CommonId, KeyHash from {TablePrefix}Common{entityName}");
        sb.AppendLine($"where ReportGroupType = {groupType}");
        sb.AppendLine($"and KeyHash in ({string.Join(",", keyHashes.Select(kh => $"'{kh}'"))})");
        return sb.ToString();
    }

    /// <summary>
    /// Totals per report over the union of time tables, with optional shared-id, day-of-week and
    /// hour-of-day filters applied to the combined rows.
    /// </summary>
    public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds,
        byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
        sb.AppendLine("from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, Hour, CommonId, {hourQueryData.Key.HourSign}TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t where ");
        var whereConditions = new[]
        {
            "ReportId in (" + string.Join(",", reportIds) + ")",
            commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")",
            GetDayOfWeekSql(daysOfWeek, dayStartShift),
            GetHourOfDaySql(hoursOfDay)
        };
        sb.AppendLine(string.Join(" and ", whereConditions.Where(f => f != null).Select(f => "(" + f + ")")));
        sb.AppendLine("group by ReportId");

        return sb.ToString();
    }

    /// <summary>
    /// Totals per report and hour with only the report and optional shared-id filters; no
    /// day-of-week or hour-of-day tests apply.
    /// </summary>
    public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds,
        byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
        sb.AppendLine("from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, Hour, CommonId, {hourQueryData.Key.HourSign}TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t where ");
        var whereConditions = new[]
        {
            "ReportId in (" + string.Join(",", reportIds) + ")",
            commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")"
        };
        sb.AppendLine(string.Join(" and ", whereConditions.Where(f => f != null).Select(f => "(" + f + ")")));
        sb.AppendLine("group by ReportId, Hour");

        return sb.ToString();
    }

    /// <summary>
    /// Filters by joining to CTEs built from unnested integer arrays instead of IN lists; the
    /// shared-id CTE and its join appear only when commonIds is given, so null keeps every id.
    /// </summary>
    public string GetTotalSecondsByCommonGroupAndReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds,
        byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"with report_ids as ( select unnest(array[{string.Join(',', reportIds)}]) as ReportId) ");
        if (commonIds != null)
            sb.AppendLine($", common_ids as ( select unnest(array[{string.Join(',', commonIds)}]) as CommonId) ");
        sb.AppendLine("select t.CommonId, t.ReportId, Hour, sum(t.TotalSeconds) TotalSeconds");
        sb.AppendLine("from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, Hour, CommonId, {hourQueryData.Key.HourSign}TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t ");
        // These entries are join clauses placed after the union and joined with spaces rather than
        // and.
        var whereConditions = new[]
        {
            "join report_ids r on t.ReportId = r.ReportId",
            commonIds == null ? null : "join common_ids c on t.CommonId = c.CommonId"
        };
        sb.AppendLine(string.Join(" ", whereConditions.Where(f => f != null)));
        sb.AppendLine("group by t.CommonId, t.ReportId, t.Hour");

        return sb.ToString();
    }

    /// <summary>
    /// Buckets each row by GetDateSql into a day, week, month or year start, named "Day" in quotes
    /// so its case is kept, and sums per shared id and bucket. Hour is carried through so the outer
    /// hour-of-day filter can still test it; no day-of-week filter is applied here.
    /// </summary>
    public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds,
        byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift)
    {
        var sb = new StringBuilder();
        sb.AppendLine("select CommonId, \"Day\", sum(TotalSeconds) TotalSeconds");
        sb.AppendLine("from (");

        var isFirstTimeTable = true;
        foreach (var hourQueryData in hourQueryByTable)
        {
            if (isFirstTimeTable)
                isFirstTimeTable = false;
            else
                sb.AppendLine("union all");

            sb.AppendLine($"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} \"Day\", " +
                          $"{hourQueryData.Key.HourSign}TotalSeconds, Hour");
            sb.AppendLine($"from {GetGroupTimeTableName(hourQueryData.Key.TimeGrouping, reportGroupType)}");
            sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQueryData.Value, true));
        }

        sb.AppendLine(") t where ");
        var whereConditions = new[]
        {
            "ReportId in (" + string.Join(",", reportIds) + ")",
            commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")",
            GetHourOfDaySql(hoursOfDay)
        };
        sb.AppendLine(string.Join(" and ", whereConditions.Where(f => f != null).Select(f => "(" + f + ")")));
        sb.AppendLine("group by CommonId, \"Day\"");

        return sb.ToString();
    }

    /// <summary>
    /// Every report id that has at least one row in the per-hour activity index.
    /// </summary>
    public string GetUsedReportIdsAsync()
    {
        return $"select distinct ReportId from {Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql.ActivityReportTables.GetActivityTimeTableName(TablePrefix)}";
    }

    /// <summary>
    /// Adds ", DayOfWeek" with an optional table prefix only for tables whose rule carries a
    /// day-of-week column, so the same query text serves both kinds.
    /// </summary>
    private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "") =>
        timeTableRule.ContainsDayOfWeekColumn ? ", " + columnPrefix + "DayOfWeek" : "";

    /// <summary>
    /// Produces "and &lt;prefix1&gt;DayOfWeek&lt;postfix1&gt; = &lt;prefix2&gt;DayOfWeek", which
    /// with "@" and no second prefix binds a parameter to the column, and with two aliases joins
    /// them.
    /// </summary>
    private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string? columnPostfix1 = "") =>
        timeTableRule.ContainsDayOfWeekColumn ? $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek" : "";

    /// <summary>
    /// Literal form for UpdateGroupTimeQuery: a value of 3 gives "and DayOfWeek = 3", and null
    /// gives nothing.
    /// </summary>
    private string GetDayOfWeekCondition(int? dayOfWeek) => dayOfWeek != null ? $"and DayOfWeek = {dayOfWeek}" : "";
}
