using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

/// <summary>
/// The groups with the most time in a range, for the single group type of the report query.
/// MaxResultCount limits the groups returned; Filter keeps groups whose name contains it.
/// </summary>
public record GetTopGroupsQuery(
    Date? From,
    Date? To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    int MaxResultCount,
    string? Filter,
    CommonReportQuery CommonReportQuery);

/// <summary>
/// One group of a top groups report. HourPercentage is its share of the total time of all groups.
/// </summary>
public record GroupReportResult(
    int CommonId,
    string Key,
    string Name,
    string? Color,
    string? IconHash,
    ReportGroupType ReportGroupType,
    double TotalHours,
    double HourPercentage);

public record TopGroupsReportsResult(GroupReportResult[] GroupReportResults, double TotalHours);

public class TopGroupsReports : ReportQueryBase
{
    public TopGroupsReports(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    public async Task<TopGroupsReportsResult> GetAsync(GetTopGroupsQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var groupType = GetGroupType(commonQuery);
        var publishKeys = commonQuery.PublishKeys;
        if (publishKeys.Length == 0)
            return new TopGroupsReportsResult([], 0);

        var hourQuery = CommonReportingQueries.GetHourQueryByTable(query.From, query.To, false, commonQuery.DayStartShift);
        var totalSeconds = await Database.GetTotalSecondsAsync(publishKeys, groupType, hourQuery, query.DaysOfWeek, query.HoursOfDay,
            commonQuery.DayStartShift, cancellationToken).ConfigureAwait(false);
        var top = await Database.GetTopGroupsAsync(publishKeys, groupType, query.MaxResultCount, hourQuery, query.DaysOfWeek,
            query.HoursOfDay, commonQuery.DayStartShift, query.Filter, cancellationToken).ConfigureAwait(false);

        var info = await GetCommonGroupInfoAsync(groupType, top.Select(t => t.CommonId), cancellationToken).ConfigureAwait(false);
        var totalHours = totalSeconds / 3600;
        var results = top
            .Where(t => info.ContainsKey(t.CommonId) && t.TotalSeconds > 0)
            .Select(t =>
            {
                var group = info[t.CommonId];
                var hours = t.TotalSeconds / 3600;
                return new GroupReportResult(t.CommonId, group.Key, group.Name, group.Color, group.IconHash, groupType, hours,
                    totalHours > 0 ? hours / totalHours * 100 : 0);
            })
            .ToArray();

        return new TopGroupsReportsResult(results, totalHours);
    }
}

/// <summary>
/// All common groups of the group types over all reports, for the administration of
/// productivity; Filter keeps groups whose name contains it (case-insensitive).
/// </summary>
public record AdminTopGroupQuery(IReadOnlySet<ReportGroupType> GroupTypes, string? Filter, int? TimelineOwnerId = null);

public class AdminTopGroupReport
{
    private readonly IActivityReportDatabase _database;

    public AdminTopGroupReport(IActivityReportDatabase database)
    {
        _database = database;
    }

    public IAsyncEnumerable<TopGroup> GetAsync(AdminTopGroupQuery query, CancellationToken cancellationToken) =>
        _database.GetAdminTopGroupsAsync(query.GroupTypes, query.Filter, query.TimelineOwnerId, cancellationToken);
}
