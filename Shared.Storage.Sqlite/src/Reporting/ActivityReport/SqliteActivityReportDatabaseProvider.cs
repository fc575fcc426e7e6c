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
using System.Text;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport;

/// <summary>
/// Builds the SQLite text for the activity report tables. Every table name starts with
/// TablePrefix. Most statements take their values as "@" parameters, and the parameter names are
/// supplied by the caller.
/// </summary>
public class SqliteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
{
    /// <summary>
    /// Holds one week-bucketing template per first day of week, built once in the constructor.
    /// GetDateSql fills it in with string.Format, using placeholder {0} for hours since 1900-01-01
    /// and {1} for the day start shift.
    /// </summary>
    private readonly Dictionary<DayOfWeek, string> _weekSql;
    public static readonly string TablePrefix = "Ar_";

    public SqlConnectionInfo ConnectionInfo { get; }
    public DbTable ActivityTable { get; }
    public DbTable TimelineSummaryTable { get; } = ActivityReportTables.TimelineSummaryTable(TablePrefix);
    public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);
    public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

    public SqliteActivityReportDatabaseProvider(
        IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // The reporting connection must have a connection string, or construction fails
        // immediately rather than on first query.
        ConnectionInfo = SqliteDatabaseProvider.GetConnectionInfo(appSettingsSnapshot, DatabaseTypes.Reporting);
            
        ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);

        // Each template floors the hour count to a multiple of 168, which is the number of hours
        // in a week, after shifting by an offset. It then adds the offset back and converts hours
        // to a timestamp from 1900-01-01, which was a Monday. The offset is ((7 - d) / 7 * 7 + d -
        // 1) * 24 in C# integer arithmetic. Monday (d = 1) gives 0, so weeks start on Mondays.
        // Saturday (d = 6) gives 120, five days later. Sunday (d = 0) gives (7 + 0 - 1) * 24 =
        // 144, because the (7 - d) / 7 term is 1 only when d is 0. The doubled braces survive this
        // format call as {0} and {1} for the second format in GetDateSql.
        _weekSql = 0
            .Through(7)
            .ToDictionary(
                d => (DayOfWeek)d,
                d => @$"datetime('1900-01-01', ({string.Format("(({{0}} - {{1}}) - {0}) / 168 * 168 + {0})", ((7 - d) / 7 * 7 + d - 1) * 24)}) || ' hours')");
    }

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

    /// <summary>
    /// Report ids are written into the text as integers in an in list, so they are not bound. An
    /// empty list matches nothing.
    /// </summary>
    public string GetProductivityActivitiesSql(IEnumerable<int> reportIds)
    {
        var sql = new StringBuilder();
        sql.AppendLine($"select a.CommonGroupId, a.StartLocalTime, a.EndLocalTime from {TablePrefix}Activity a");
        sql.AppendLine($"where a.ReportId in ({string.Join(",", reportIds)})");
        sql.AppendLine("and a.StartLocalTime < @ToTime and a.EndLocalTime > @FromTime");
        return sql.ToString();
    }

    /// <summary>
    /// Same inline in list as GetProductivityActivitiesSql.
    /// </summary>
    public string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds)
    {
        var sql = new StringBuilder();
        sql.AppendLine($"select cg.CommonId, cg.ReportGroupType, cg.Key from {TablePrefix}CommonGroup cg");
        sql.AppendLine($"where cg.CommonId in ({string.Join(",", commonGroupIds)})");
        return sql.ToString();
    }

    public string GetLastCreatedActivitiesSql() =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from Ar_Activity where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";

    public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters) =>
        $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
        $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other " +
        $"from {TablePrefix}Activity  " +
        $"where ReportId = @ReportId and ActivityId in ({string.Join(", ", activityIdParameters.Select(p => "@" + p))})";

    /// <summary>
    /// Same 10-day split as GetActivitiesSql. If either bound is null, the plain overlap query is
    /// used.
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
    /// Reads the precomputed first and last times from TimelineSummary instead of scanning
    /// activities. The active-only columns are chosen when onlyActive is set.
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

    public DbTable ActivityTimeTableByHour() => ActivityReportTables.ActivityTimeTable(TablePrefix);

    public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters) =>
        $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
        $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";

    /// <summary>
    /// Icon columns are written only when requested, so existing icons are left untouched
    /// otherwise. queryIndex, when given, is appended to every parameter name.
    /// </summary>
    public string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32) =>
        $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
        $"GroupType = @GroupType{queryIndex}, Key = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
        $"{(updateIcon16 ? $"Icon16 = @Icon16{queryIndex}, " : "")}" +
        $"{(updateIcon32 ? $"Icon32 = @Icon32{queryIndex}, " : "")}" +
        $"IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
        $"where CommonId = @CommonId{queryIndex}";

    public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters) =>
        $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
        $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";

    public string UpdateCommonGroupListSql() =>
        $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey " +
        " where CommonId = @CommonId";

    public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);

    /// <summary>
    /// Each key-start parameter becomes a LIKE against UpperKey, joined with "or". The caller
    /// supplies the wildcard and the case form. An empty list produces "()", which is not valid
    /// SQL.
    /// </summary>
    public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters) =>
        $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
        $"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";

    public string GetCommonGroupListSql(IEnumerable<int> commonIds) =>
        $"select CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
        $"where CommonId in ({string.Join(", ", commonIds)})";

    /// <summary>
    /// The day start shift is subtracted from the hour, so an hour before the shifted day start
    /// counts toward the previous day. For example, a shift of 4 places 03:00 on the day before.
    /// </summary>
    private string GetShiftedDateSql(string hourColumn, DayStartShift dayStartShift) => $"datetime({hourColumn}, '{-dayStartShift.Hours} hours')";

    /// <summary>
    /// Hour of day is taken from the unshifted Hour, unlike the weekday and date filters.
    /// </summary>
    public string? GetHourOfDaySql(int[]? hoursOfDay) =>
        hoursOfDay == null ? null : $"(cast(strftime('%H', Hour) as integer) in ({string.Join(",", hoursOfDay)}))";

    /// <summary>
    /// DayOfWeek enum values match SQLite's weekday (%w), with Sunday as 0, so they are cast and
    /// listed directly.
    /// </summary>
    public string? GetDayOfWeekSql(DayOfWeek[]? daysOfWeek, DayStartShift dayStartShift) =>
        daysOfWeek == null ? null : $"cast(strftime('%w', {GetShiftedDateSql("Hour", dayStartShift)}) as integer) in ({string.Join(",", daysOfWeek.Cast<int>())})";

    /// <summary>
    /// Converts an hour column into the start of its day, week, month or year after the day start
    /// shift. The week uses a _weekSql template with the hour count since 1900-01-01 as {0} and the
    /// shift as {1}. An unknown grouping throws.
    /// </summary>
    public string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift)
    {
        switch (dateType)
        {
            case ReportQueries.GroupByTime.Day:
                return $"datetime({GetShiftedDateSql(hourColumn, dayStartShift)}, 'start of day')";
            case ReportQueries.GroupByTime.Week:
                return string.Format(_weekSql[firstDayOfWeek],
                    $"cast(round((julianday({hourColumn}) - julianday('1900-01-01')) * 24) as integer)",
                    dayStartShift);
            case ReportQueries.GroupByTime.Month:
                return $"datetime({GetShiftedDateSql(hourColumn, dayStartShift)}, 'start of month')";
            case ReportQueries.GroupByTime.Year:
                return $"datetime({GetShiftedDateSql(hourColumn, dayStartShift)}, 'start of year')";
            default:
                throw new ArgumentOutOfRangeException(nameof(dateType));
        }
    }

    /// <summary>
    /// Key hashes are quoted into the text instead of bound.
    /// </summary>
    public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType) =>
        $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
        $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h}'"))}) " +
        $"and ReportGroupType = {reportGroupType}";

    /// <summary>
    /// The totals are summed across the unioned, sign-adjusted tables. GetQueryFilters is then
    /// applied to the union as a whole.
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
    /// With a name filter, CommonGroup is joined so the name can be matched case-insensitively
    /// anywhere in the name. Single quotes are doubled because the text is embedded as a literal.
    /// Results are ordered by total descending, and a null maxResultCount returns every group.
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

    /// <summary>
    /// Totals come only from the yearly tables. "union all" is written before every branch except
    /// the first. An empty set produces an empty subquery.
    /// </summary>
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

            const ActivityReportTimeGrouping timeGrouping = ActivityReportTimeGrouping.Year;
            sb.AppendLine("select gt.CommonId, sum(gt.TotalSeconds) TotalSeconds");
            sb.AppendLine($"from {GetGroupTimeTableName(timeGrouping, reportGroupType)} gt");

            // timelineOwner limits the totals to reports owned by @TimelineOwnerId.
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
            sb.AppendLine("where cg.Name like @Filter");
        sb.AppendLine("order by t.TotalSeconds desc");

        return sb.ToString();
    }

    /// <summary>
    /// ReportId is always filtered. The weekday and hour filters are added only when given.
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

    public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds) =>
        $"select CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32,IsBillable from {TablePrefix}CommonGroup " +
        $"where CommonId in ({string.Join(", ", commonIds)})";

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
    /// Same union as GetTotalHoursSql, grouped per report and optionally restricted to commonIds.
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
    /// Report and common ids are restricted through inline in lists, as in
    /// GetProductivityActivitiesSql.
    /// </summary>
    public string GetTotalSecondsByCommonGroupAndReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds,
        byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
    {
        var sb = new StringBuilder();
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
        var whereConditions = new[]
        {
            $"where t.ReportId in ({string.Join(',', reportIds)})",
            commonIds == null ? null : $"and t.CommonId in ({string.Join(',', commonIds)})"
        };
        sb.AppendLine(string.Join(" ", whereConditions.Where(f => f != null)));
        sb.AppendLine("group by t.CommonId, t.ReportId, t.Hour");

        return sb.ToString();
    }

    /// <summary>
    /// Each branch computes the bucket date itself, because the date depends on dateType,
    /// firstDayOfWeek and the shift. The union is then grouped by that date. Hour is carried along
    /// so the hour-of-day filter can be applied outside.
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
}
