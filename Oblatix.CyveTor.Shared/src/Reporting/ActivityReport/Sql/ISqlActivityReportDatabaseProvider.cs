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
    string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, ActivityReader.EnumerateActivitiesOrder? order = null);
    string GetProductivityActivitiesSql(IEnumerable<int> reportIds);
    string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds);
    string GetLastCreatedActivitiesSql();
    string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
    string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
    string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);
    DbTable ActivityTimeTableByHour();
    string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
    string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32);
    string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
    string UpdateCommonGroupListSql();
    DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
    string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
    string GetCommonGroupListSql(IEnumerable<int> commonIds);
    string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
    string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
    string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, string? filter);
    string GetAdminTopGroupsSql(IReadOnlySet<byte> reportGroupTypes, bool filter, bool timelineOwner);
    string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
    string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds);
    string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
    string GetTotalSecondsByCommonGroupAndReportHourSql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
    string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int>? commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift);
}
