using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;

/// <summary>
/// Streams per-tag day summaries of the queried users' server tag timelines, each summary carrying the
/// ConnectWise member identifier of the timeline's owner.
/// </summary>
public class TagDaySummaryReader(
    ITimelineService timelineService,
    IActivityReader activityReader,
    GlobalAppSettings appSettings,
    ServerTagTimelineService serverTagTimelineService,
    ILogger<TagDaySummaryReader> logger)
{
    public async IAsyncEnumerable<TagDaySummary> GetAsync(
        TagDaySummaryQuery query,
        Dictionary<int, string> connectWiseUsersByServerUserId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var connectWiseUserIdByTimelineKey = timelines
            .Where(t => serverTagTimelineService.IsServerTagTimeline(t) && query.UserIds.Contains(t.OwnerId))
            .ToDictionary(x => x.TimelineKey, x => connectWiseUsersByServerUserId[x.OwnerId]);
        if (connectWiseUserIdByTimelineKey.Count == 0)
        {
            yield break;
        }

        var snapshot = appSettings.GetSnapshot();
        await foreach (var summary in TagDaysSummariesFactory.CreateSummariesAsync(
                           activityReader.GetAsync(
                               new GetActivitiesQuery.General(connectWiseUserIdByTimelineKey.Keys.ToArray(), query.From.ToDateTime(), query.To.ToDateTime()),
                               new GetActivitiesOptions.NoFill(),
                               cancellationToken),
                           timelineKey => connectWiseUserIdByTimelineKey[timelineKey],
                           snapshot.GetDayStartShift(),
                           logger,
                           snapshot.GetConnectWiseSettings()!.StartingTags,
                           cancellationToken).ConfigureAwait(false))
        {
            yield return summary;
        }
    }
}
