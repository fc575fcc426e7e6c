using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroupUsers;

/// <summary>
/// Time in the given groups per user (or team, or device, by GroupBy), most first.
/// </summary>
public record GetTopGroupUsersQuery(
    Date From,
    Date To,
    DayOfWeek[]? DaysOfWeek,
    int[]? HoursOfDay,
    GroupByUnit GroupBy,
    string[] Keys,
    int? MaxResultCount,
    CommonReportQuery CommonReportQuery);

public class TopGroupUserViewModel
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public double TotalHours { get; set; }
}

public class TopGroupUsersReports : ReportQueryBase
{
    public TopGroupUsersReports(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    public async Task<TopGroupUserViewModel[]> GetAsync(GetTopGroupUsersQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var groupType = GetGroupType(commonQuery);
        var publishKeys = commonQuery.PublishKeys;
        if (publishKeys.Length == 0)
            return [];

        var commonIds = await GetCommonIdsAsync(groupType, query.Keys, cancellationToken).ConfigureAwait(false);
        if (commonIds.Length == 0)
            return [];

        var hourQuery = CommonReportingQueries.GetHourQueryByTable(query.From, query.To, false, commonQuery.DayStartShift);
        var secondsByTimeline = await Database.GetTotalSecondsByTimelineAsync(publishKeys, commonIds, groupType, hourQuery,
            query.DaysOfWeek, query.HoursOfDay, commonQuery.DayStartShift, cancellationToken).ConfigureAwait(false);

        var rows = ReportGrouping.GroupTimelines(commonQuery, query.GroupBy)
            .Select(g => new TopGroupUserViewModel
            {
                Id = g.Id,
                Name = g.Name,
                TotalHours = g.Timelines.Sum(t => secondsByTimeline.GetValueOrDefault(t.TimelinePublishKey)) / 3600,
            })
            .Where(r => r.TotalHours > 0)
            .OrderByDescending(r => r.TotalHours);

        return (query.MaxResultCount is { } max ? rows.Take(max) : rows).ToArray();
    }
}
