/*
 * Reads activity timelines for a query. It filters the service's timelines, turns the day range
 * into real time bounds using the configured day-start shift, and then loads per-timeline activity
 * summaries and in-range activity times from the report database. The three lookups are joined by
 * publish key, and each timeline that has a summary yields one result.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public class ActivityTimeTimelineReader(
    IActivityReportDatabase activityReportDatabase,
    ITimelineService timelineService,
    GlobalAppSettings appSettings)
{
    public async Task<ActivityTimeTimeline[]> GetAsync(ActivityTimeTimelineQuery query, CancellationToken cancellationToken = default)
    {
        var appSettingsSnapshot = appSettings.GetSnapshot();
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // A null filter keeps every timeline. ToDictionary throws if two kept timelines share a
        // publish key.
        var timelineByPublishKey = timelines
            .Where(t => query.Filter?.Invoke(t) ?? true)
            .ToDictionary(t => t.PublishKey);

        // Returning early skips both database queries when nothing passes the filter.
        if (!timelineByPublishKey.Any())
        {
            return [];
        }

        var timelinePublishKeys = timelineByPublishKey.Keys.ToArray();

        var dayStartShift = appSettingsSnapshot.GetDayStartShift();
        // The range runs from the start of From to the end of To, and the day-start shift is
        // applied to each end.
        var from = query.From.RealDayStartTime(dayStartShift);
        var to = query.To.RealDayEndTime(dayStartShift);

        // Summaries are read without the date range, so first and last activity times span all
        // recorded activity.
        var activitySummaryByTimelinePublishKey = await activityReportDatabase
            .GetTimelineActivitySummaries(timelinePublishKeys, cancellationToken)
            .ToDictionaryAsync(t => t.TimelinePublishKey, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var activitiesByTimelinePublishKey = await activityReportDatabase
            .GetActivityTimesAsync(timelinePublishKeys, from, to, cancellationToken)
            .GroupBy(a => a.TimelinePublishKey)
            .ToDictionaryAsync(g => g.Key, g => g.ToArray(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Timelines without a summary are dropped. A timeline with a summary but no activities in
        // range gets an empty array.
        return activitySummaryByTimelinePublishKey
            .Select(kv => new
            {
                Timeline = timelineByPublishKey[kv.Key],
                Activities = activitiesByTimelinePublishKey.GetValueOrDefault(kv.Key) ?? [],
                Summary = kv.Value,
            })
            .Select(x => new ActivityTimeTimeline(
                x.Timeline.OwnerId,
                x.Timeline.EnvironmentId,
                x.Timeline.Schema.Type.Name,
                x.Summary.FirstActivityStartTime,
                x.Summary.LastActivityEndTime,
                x.Activities
            ))
            .ToArray();
    }
}
