using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// When each user (or device or team, by GroupBy) was last active. ActiveTags limits the tags
/// that count when active time comes from tags; ExcludeActiveTags turns it into the tags that do
/// not count.
/// </summary>
public record GetLastActiveTimeQuery(GroupByUnit GroupBy, CommonReportQuery CommonReportQuery, string[]? ActiveTags, bool ExcludeActiveTags);

/// <summary>The last active time (local) of one group; GroupId is the user id, device or team id.</summary>
public record GetLastActiveTimeGroup(string? GroupId, DateTime? LastActiveTime);

public class LastActiveTimeReport : ReportQueryBase
{
    public LastActiveTimeReport(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
        : base(database, commonReportingQueries)
    {
    }

    public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
    {
        var commonQuery = query.CommonReportQuery;
        var summaries = await Database.GetTimelineActivitySummaries(commonQuery.PublishKeys, cancellationToken)
            .ToDictionaryAsync(s => s.TimelinePublishKey, cancellationToken: cancellationToken).ConfigureAwait(false);

        return ReportGrouping.GroupTimelines(commonQuery, query.GroupBy)
            .Select(g => new GetLastActiveTimeGroup(g.Id,
                g.Timelines
                    .Select(t => summaries.GetValueOrDefault(t.TimelinePublishKey)?.LastActivityEndTime)
                    .Where(t => t != null)
                    .Max()))
            .ToArray();
    }
}
