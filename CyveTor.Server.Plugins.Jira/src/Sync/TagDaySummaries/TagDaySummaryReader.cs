/*
 * Streams tag-day summaries for a set of users over a date range. It loads every timeline, keeps
 * the server-tag timelines owned by the requested users and maps each timeline key to its owner's
 * Jira user id. It then batches the keys by Jira user, reads each batch's activities, and yields
 * the summaries TagDaysSummariesFactory builds from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.Extensions.Logging;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Server.ServerTagging;

namespace CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;

public record TagDaySummaryQuery(int[] UserIds, DateOnly From, DateOnly To);

public class TagDaySummaryReader(
    ITimelineService timelineService,
    IActivityReader activityReader,
    GlobalAppSettings appSettings,
    ServerTagTimelineService serverTagTimelineService,
    ILogger<TagDaySummaryReader> logger)
{
    public async IAsyncEnumerable<TagDaySummary> GetAsync(
        TagDaySummaryQuery query,
        Dictionary<int, string> jiraUsersByServerUserId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // The indexer throws KeyNotFoundException if a matching owner is missing from
        // jiraUsersByServerUserId, and ToDictionary throws if a timeline key repeats.
        var jiraUserIdByTimelineKey = timelines
            .Where(t => serverTagTimelineService.IsServerTagTimeline(t) && query.UserIds.Contains(t.OwnerId))
      .ToDictionary(x => x.TimelineKey, x => jiraUsersByServerUserId[x.OwnerId]);

        // Taken once, so every batch uses the same day-start shift and starting tags.
        var settingsSnapshot = appSettings.GetSnapshot();

        // Each batch holds up to 100 Jira users' timeline keys, so 250 Jira users give batches of
        // 100, 100 and 50 users.
        foreach (var timelineKeys in jiraUserIdByTimelineKey
            .GroupBy(x => x.Value)
            .Chunk(100)
            .Select(g => g.SelectMany(x => x.Select(t => t.Key)).ToArray())
        )
        {
            var activities = activityReader.GetAsync(new GetActivitiesQuery.General(timelineKeys, query.From.ToDateTime(), query.To.ToDateTime(), null), new GetActivitiesOptions.NoFill(), cancellationToken);

            await foreach (var summary in TagDaysSummariesFactory.CreateSummariesAsync(
                activities,
          timelineKey => jiraUserIdByTimelineKey[timelineKey],
             settingsSnapshot.GetDayStartShift(),
                logger,
                settingsSnapshot.GetJiraSettings().StartingTags,

                cancellationToken))
            {
                yield return summary;
            }
        }
    }
}
