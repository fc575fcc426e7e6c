/*
 * Streams per-day tag summaries for Harvest users. Server-tag timelines owned by the requested
 * users are mapped to Harvest user ids and batched by user. Activities for each batch over the
 * query range go to TagDaysSummariesFactory, and its summaries are yielded as they arrive.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

public class TagDaySummaryReader
{
    private readonly ITimelineService _timelineService;
    private readonly IActivityReader _activityReader;
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ILogger<TagDaySummaryReader> _logger;

    public TagDaySummaryReader(
        ITimelineService timelineService,
        IActivityReader activityReader,
        GlobalAppSettings appSettings,
        ServerTagTimelineService serverTagTimelineService,
        ILogger<TagDaySummaryReader> logger)
    {
        _timelineService = timelineService;
        _activityReader = activityReader;
        _appSettings = appSettings;
        _serverTagTimelineService = serverTagTimelineService;
        _logger = logger;
    }

    public async IAsyncEnumerable<TagDaySummary> GetAsync(
        TagDaySummaryQuery query,
        Dictionary<int, long> harvestUsersByServerUserId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
            .ConfigureAwait(false);

        // Requires an entry in harvestUsersByServerUserId for every matching owner, or the indexer
        // throws; a duplicate TimelineKey makes ToDictionary throw.
        var harvestUserIdByTimelineKey = timelines
            .Where(t => _serverTagTimelineService.IsServerTagTimeline(t) && query.UserIds.Contains(t.OwnerId))
            .ToDictionary(x => x.TimelineKey, x => harvestUsersByServerUserId[x.OwnerId]);

        // One settings snapshot is read up front, so every batch uses the same tags, grouping flag
        // and day-start shift.
        var appSettings = _appSettings.GetSnapshot(null, false);
        var harvestSettings = appSettings.GetHarvestSettings();
        var dayStartShift = appSettings.GetDayStartShift();

        // Chunk applies to the per-user groups, so a batch holds up to 100 Harvest users and a
        // user's keys never split across batches; 250 users give batches of 100, 100 and 50.
        var timelineKeysByUser = harvestUserIdByTimelineKey
            .GroupBy(x => x.Value)
            .Chunk(100)
            .Select(g => g.SelectMany(x => x.Select(t => t.Key)).ToArray());

        foreach (var timelineKeys in timelineKeysByUser)
        {
            var request = new GetActivitiesQuery.General(
                timelineKeys,
                query.From.ToDateTime(),
                query.To.ToDateTime(),
                null);
            // NoFill with null is passed as the activity options.
            var activities = _activityReader.GetAsync(request, new GetActivitiesOptions.NoFill(null), cancellationToken);

            // Activities are mapped back to Harvest ids through the same dictionary; a null
            // GroupActivitiesByDay counts as true.
            var summaries = TagDaysSummariesFactory.CreateSummariesAsync(
                activities,
                x => harvestUserIdByTimelineKey[x],
                dayStartShift,
                _logger,
                harvestSettings.StartingTags,
                harvestSettings.GroupActivitiesByDay != false,
                cancellationToken);

            await foreach (var summary in summaries)
            {
                yield return summary;
            }
        }
    }
}
