/*
 * Turns a stream of activity report entries into Harvest time summaries, one per distinct
 * combination of user, day, optional start and end times, project, service, billable flag and
 * notes. CreateActivitySummaries splits each activity across shifted day boundaries and parses its
 * name into project and service ids. CreateSummariesAsync merges those pieces in a dictionary and
 * adds up their durations. Nothing is yielded until the whole input stream has been read.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

public static class TagDaysSummariesFactory
{
    /// <summary>
    /// Summaries appear only after the input is fully consumed, because a later activity can still
    /// add to any key's duration.
    /// </summary>
    public static async IAsyncEnumerable<TagDaySummary> CreateSummariesAsync(
        IAsyncEnumerable<ActivityReportActivity> activities,
        Func<string, long> getHarvestUserIdByTimelineKey,
        DayStartShift dayStartShift,
        ILogger logger,
        string[] startingTags,
        bool groupActivitiesByDay,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // TagDaySummaryKey is a record, so two keys built from equal components match here even
        // though each one is a new instance.
        var summaryByDayKey = new Dictionary<TagDaySummaryKey, TagDaySummaryValue>();

        await foreach (var intervalSummary in activities.WithCancellation(cancellationToken))
        {
            foreach (var ((harvestUserId, date, startTime, endTime, projectId, serviceId, isBillable, notes), duration, tag)
                     in intervalSummary.CreateActivitySummaries(getHarvestUserIdByTimelineKey, startingTags, dayStartShift, logger, groupActivitiesByDay))
            {
                // With grouping on, two pieces of 30 and 45 minutes for the same user, day,
                // project, service, billable flag and notes collapse into one entry of 75 minutes.
                if (summaryByDayKey.TryGetValue(
                        new TagDaySummaryKey(harvestUserId, date, startTime, endTime, projectId, serviceId, isBillable, notes),
                        out var tagDaySummary))
                {
                    summaryByDayKey[new TagDaySummaryKey(harvestUserId, date, startTime, endTime, projectId, serviceId, isBillable, notes)] =
                        tagDaySummary with
                        {
                            Duration = tagDaySummary.Duration.Add(duration)
                        };
                }
                else
                {
                    // The first piece seen for a key sets the tag, and later pieces with the same
                    // key only add their duration.
                    summaryByDayKey.Add(
                        new TagDaySummaryKey(harvestUserId, date, startTime, endTime, projectId, serviceId, isBillable, notes),
                        new TagDaySummaryValue(duration, tag));
                }
            }
        }

        foreach (var (key, value) in summaryByDayKey)
        {
            yield return new TagDaySummary(
                key.HarvestUserId,
                key.Date,
                key.ProjectId,
                key.ServiceId,
                key.IsBillable,
                key.Notes,
                key.StartTime,
                key.EndTime,
                value.Duration,
                value.Tag);
        }
    }

    /// <summary>
    /// Yields one piece for each shifted day that the activity's interval touches, and none if the
    /// activity name does not parse into a tag combination.
    /// </summary>
    public static IEnumerable<(TagDaySummaryKey, TimeSpanMinutes, string)> CreateActivitySummaries(
        this ActivityReportActivity activity,
        Func<string, long> getHarvestUserIdByTimelineKey,
        string[] startingTags,
        DayStartShift dayStartShift,
        ILogger logger,
        bool groupActivitiesByDay)
    {
        var timeIntervalsByDate = new Interval<DateTimeSeconds>(
                (DateTimeSeconds)activity.StartTime.DateTime,
                (DateTimeSeconds)activity.EndTime.DateTime
            )
            .GetTimeIntervalsByShiftedDay(dayStartShift);

        foreach (var timeIntervalByDate in timeIntervalsByDate)
        {
            // A name that fails to parse drops the piece from the output entirely rather than
            // producing a summary without a project.
            if (HarvestTagFormatter.TryParseTagCombination(
                    activity.Name,
                    startingTags,
                    logger,
                    out var projectId,
                    out var serviceId
                ))
            {
                var harvestUserId = getHarvestUserIdByTimelineKey(activity.TimelineKey);
                var activityDate = timeIntervalByDate.Key;
                // Nulling both times when grouping by day makes every piece on that day share a
                // key, so their durations merge into a single daily total.
                var startTime = groupActivitiesByDay
                    ? null
                    : (TimeOnly?)timeIntervalByDate.Value.Start;
                var endTime = groupActivitiesByDay
                    ? null
                    : (TimeOnly?)timeIntervalByDate.Value.End;

                // The duration is cut down to whole minutes for each day piece, so a piece of 90
                // seconds counts as 1 minute. A missing billable flag is treated as not billable.
                yield return (
                    new TagDaySummaryKey(
                        harvestUserId,
                        activityDate,
                        StartTime: startTime,
                        EndTime: endTime,
                        projectId,
                        serviceId,
                        activity.IsBillable ?? false,
                        activity.Notes
                    ),
                    new TimeSpanMinutes((long)(timeIntervalByDate.Value.End - timeIntervalByDate.Value.Start).TotalMinutes),
                    activity.Name
                );
            }
        }
    }

    /// <summary>
    /// Record value equality over all eight components, nullable ones included, decides which
    /// pieces are merged.
    /// </summary>
    public record TagDaySummaryKey(
        long HarvestUserId,
        DateOnly Date,
        TimeOnly? StartTime,
        TimeOnly? EndTime,
        long? ProjectId,
        long? ServiceId,
        bool IsBillable,
        string? Notes);

    public record TagDaySummaryValue(
        TimeSpanMinutes Duration,
        string Tag);
}
