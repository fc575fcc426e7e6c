using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// The activity reports of all timelines: per timeline its activities, groups and group lists, and
/// over all of them the common groups and the seconds per group and hour.
/// </summary>
public interface IActivityReportDatabase
{
    IEntityReportDatabase EntityReportDatabase { get; }

    /// <summary>The report of a timeline, or null when none has been made yet.</summary>
    Task<Report?> GetReportAsync(string publishKey, CancellationToken cancellationToken);

    Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);

    /// <summary>Text about the most recently updated reports, for diagnostics.</summary>
    Task<string> GetLatestReportsAsync(int count, CancellationToken cancellationToken);

    /// <summary>Deletes a timeline's report; it is made again from the timeline's changes.</summary>
    Task DeleteReportAsync(string publishKey, CancellationToken cancellationToken);

    /// <summary>
    /// Makes a timeline's report anew from the timeline's current entities (its change log
    /// snapshot), up to the given change, with the device's
    /// source ids of its entities where given.
    /// </summary>
    Task<Report> ReplaceReportAsync(Timelines.Timeline timeline, IReadOnlyDictionary<int, Timelines.ChangeLogs.Change> snapshot,
        RandomSequence? position, CancellationToken cancellationToken,
        IReadOnlyDictionary<(string EntityType, int EntityId), string>? sourceIds = null);

    IAsyncEnumerable<ActivityReportActivity> GetActivitiesAsync(GetActivitiesQuery query, CancellationToken cancellationToken);

    Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, int maxCount, CancellationToken cancellationToken);

    IAsyncEnumerable<ActivityTime> GetActivityTimesAsync(string[] publishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken);

    IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys, CancellationToken cancellationToken);

    Task<CommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, string[] keys, CancellationToken cancellationToken);

    Task<CommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);

    /// <summary>The common groups of one owner's reports with the given ids, as that owner named them.</summary>
    Task<CommonGroup[]> GetUserCommonGroupsAsync(int userId, IEnumerable<int> commonIds, CancellationToken cancellationToken);

    /// <summary>Common group lists whose key starts with the given tags (case-insensitive); all with an empty start.</summary>
    Task<CommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType groupType, string startTags, CancellationToken cancellationToken);

    Task<CommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);

    Task<Dictionary<string, int>> GetCommonGroupIdsAsync(ReportGroupType groupType, IEnumerable<string> keyHashes, CancellationToken cancellationToken);

    /// <summary>The common group ids of the given (group type, key hash) keys; keys without a common group are left out.</summary>
    Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken);

    IAsyncEnumerable<ProductivityReportActivity> GetProductivityActivitiesAsync(GetProductivityActivitiesQuery query, CancellationToken cancellationToken);

    IAsyncEnumerable<ProductivityReportCommonGroup> GetProductivityCommonGroupsAsync(IReadOnlySet<int> commonGroupIds, CancellationToken cancellationToken);

    IAsyncEnumerable<TimelineHourGroupTime> GetTotalSecondsByCommonGroupAndTimelineHourAsync(
        string[] publishKeys,
        int[]? commonIds,
        ReportGroupType groupType,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        CancellationToken cancellationToken);

    /// <summary>Seconds per common group of the reports in the hours of the query, largest first.</summary>
    Task<(int CommonId, double TotalSeconds)[]> GetTopGroupsAsync(string[] publishKeys, ReportGroupType groupType, int? maxResultCount,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, string? filter, CancellationToken cancellationToken);

    Task<double> GetTotalSecondsAsync(string[] publishKeys, ReportGroupType groupType,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, CancellationToken cancellationToken);

    Task<Dictionary<string, double>> GetTotalSecondsByTimelineAsync(string[] publishKeys, int[]? commonIds, ReportGroupType groupType,
        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        DayOfWeek[]? daysOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, CancellationToken cancellationToken);

    /// <summary>Seconds per common group and period start (day, week, month or year).</summary>
    Task<(int CommonId, DateTime Date, double TotalSeconds)[]> GetTotalSecondsByDateAsync(string[] publishKeys, int[]? commonIds,
        ReportGroupType groupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
        GroupByTime dateType, DayOfWeek firstDayOfWeek, int[]? hoursOfDay, DayStartShift dayStartShift, CancellationToken cancellationToken);

    /// <summary>Seconds per common group over all reports (of one owner when given), largest first.</summary>
    IAsyncEnumerable<TopGroup> GetAdminTopGroupsAsync(IReadOnlySet<ReportGroupType> groupTypes, string? filter, int? timelineOwnerId, CancellationToken cancellationToken);
}
