using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;
using ActivityReader = Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using ReportQueries = Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// The SQL of one database kind (PostgreSQL, SQL Server) for the activity report tables. Values go
/// in as "@" parameters named by the caller, unless a method says otherwise.
/// </summary>
public interface ISqlActivityReportDatabaseProvider
{
    SqlConnectionInfo ConnectionInfo { get; }
    DbTable ActivityTable { get; }
    DbTable TimelineSummaryTable { get; }
    DbTable CommonGroupTable { get; }
    DbTable CommonGroupListTable { get; }
    string UpdateActivitySql();
    string UpdateActivityNamesSql();
    string UpdateActivityCommonGroupIdsSql();
    string UpdateActivityCommonGroupListIdsSql();
    string DeleteActivitySql();
    string DeleteActivityWhereEndTimeBeforeMinTimeSql();
    string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql();
    string UpdateActivityWhereStartTimeBeforeMinTimeSql();
    string UpdateTimelineSummarySql();
    string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType);
    string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType);
    string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType);
    string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType);
    string CollectActivityGarbageSql();
    string CollectActivityByHourGarbageSql();
    string CollectTimelineSummaryGarbageSql();
    string GetActivitySql();
    string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order);
    string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, ActivityReader.EnumerateActivitiesOrder? order = null);
    string GetProductivityActivitiesSql(IEnumerable<int> reportIds);
    string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds);
    string GetLastCreatedActivitiesSql();
    string GetActivityIdStartEndByGroupIdSql(string groupIdParameter, string? maxActivityIdParameter);
    string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
    string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);
    string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);
    string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
    string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
    string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);
    string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string>? commonIdParameters, bool inverse);
    string GetTimelineSummarySql();
    string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);
    string GetUsedGroupListIdsSql();
    DbTable ActivityTimeTableByHour();
    string DeleteActivityTimeByHourSql(int? queryIndex);
    string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
    string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32);
    string ColllectCommonGroupGarbageSql();
    string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
    string GetCommonGroupListIdMapSql();
    string GetGroupListUsageCountSql();
    string GetCommonGroupListUsageTimeSummarySql();
    string UpdateCommonGroupListSql();
    string CollectCommonGroupListGarbageSql();
    DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
    string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
    string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex);
    string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
    string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
    string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
    string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters);
    string GetCommonGroupListSql(IEnumerable<int> commonIds);
    string GetUserCommonGroupListSql(IEnumerable<int> commonIds);
    string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[]? commonIds, int[]? hoursOfDay, DayOfWeek[]? daysOfWeek, DayStartShift dayStartShift);
    string GetHourOfDayColumnSql(DayStartShift dayStartShift);
    string? GetHourOfDaySql(int[]? hoursOfDay);
    string? GetDayOfWeekSql(DayOfWeek[]? daysOfWeek, DayStartShift dayStartShift);
    string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift);
    string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
    string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
    string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
    string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, string? filter);
    string GetAdminTopGroupsSql(IReadOnlySet<byte> reportGroupTypes, bool filter, bool timelineOwner);
    string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
    string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds);
    string GetCommonIdsSql(string entityName, byte groupType, IEnumerable<string> keyHashes);
    string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
    string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
    string GetTotalSecondsByCommonGroupAndReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
    string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
    string GetUsedReportIdsAsync();
}
