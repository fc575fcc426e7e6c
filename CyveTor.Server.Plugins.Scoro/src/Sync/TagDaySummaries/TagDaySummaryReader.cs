using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using CyveTor.Server.Plugins.Scoro.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;
/// <summary>
/// Streams per-tag day summaries for the queried users, reading tag activity in batches of up to
/// 100 Scoro users' timelines at a time.
/// </summary>
public class TagDaySummaryReader(
	ITimelineService timelineService,
	IActivityReader activityReader,
	GlobalAppSettings appSettings,
	ServerTagTimelineService serverTagTimelineService,
	ILogger<TagDaySummaryReader> logger
	)
{
	private readonly ITimelineService _timelineService = timelineService;
	private readonly IActivityReader _activityReader = activityReader;
	private readonly GlobalAppSettings _appSettings = appSettings;
	private readonly ServerTagTimelineService _serverTagTimelineService = serverTagTimelineService;
	private readonly ILogger<TagDaySummaryReader> _logger = logger;

	public async IAsyncEnumerable<TagDaySummary> GetAsync(
		TagDaySummaryQuery query,
		Dictionary<int, int> scoroUsersByServerUserId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		// Throws if a matching timeline's owner has no entry in scoroUsersByServerUserId.
		var scoroUserIdByTimelineKey = timelines
			.Where(t => _serverTagTimelineService.IsServerTagTimeline(t) && query.UserIds.Contains(t.OwnerId))
			.ToDictionary(x => x.TimelineKey, x => scoroUsersByServerUserId[x.OwnerId]);

        // One snapshot is taken so every batch uses the same day-start shift and starting tags.
        var appSettingsSnapshot = _appSettings.GetSnapshot();
		// Grouping by Scoro user keeps all of one user's timelines in the same batch;
		// 250 users give batches of 100, 100 and 50 users.
		var groupedByScoroUserTagTimelineKeys = scoroUserIdByTimelineKey
			.GroupBy(x => x.Value)
			.Chunk(100)
			.Select(g => g.SelectMany(x => x.Select(t => t.Key)).ToArray());

		foreach (var tagTimelineKeys in groupedByScoroUserTagTimelineKeys)
		{
			// Summaries are yielded as they are produced, so only one batch is read at a time.
			await using var summaries = TagDaysSummariesFactory.CreateSummariesAsync(
				_activityReader.GetAsync(
                    new GetActivitiesQuery.General(tagTimelineKeys, query.From.ToDateTime(), query.To.ToDateTime()),
					new GetActivitiesOptions.NoFill(),
					cancellationToken),
				timelineKey => scoroUserIdByTimelineKey[timelineKey],
                appSettingsSnapshot.GetDayStartShift(),
				_logger,
                appSettingsSnapshot.GetScoroSettings().StartingTags,
				cancellationToken)
				.GetAsyncEnumerator(default);

			while (await summaries.MoveNextAsync())
			{
				yield return summaries.Current;
			}
		}
	}
}
