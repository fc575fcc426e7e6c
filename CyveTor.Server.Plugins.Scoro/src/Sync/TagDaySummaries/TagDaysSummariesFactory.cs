/*
 * Turns a stream of activity report entries into per-day minute totals, grouped by Scoro user,
 * date, task id, billable flag and notes. Each activity is split into pieces at the shifted day
 * boundary. Pieces are dropped when the name does not start with the display key of the starting
 * tags or yields no numeric task id. The rest are summed, and summaries are yielded only after the
 * whole input stream has been read.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Labels = Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;

public static class TagDaysSummariesFactory
{
    public static async IAsyncEnumerable<TagDaySummary> CreateSummariesAsync(
        IAsyncEnumerable<ActivityReportActivity> activities,
        Func<string, int> getScoroUserIdByTimelineKey,
        DayStartShift dayStartShift,
        ILogger logger,
        string[] startingTags,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The first activity seen for a key sets the label; later activities with an equal key
        // only add their minutes.
        var tagsDictionary = new Dictionary<TagDaySummaryKey, (TimeSpanMinutes duration, string label)>();
        await foreach (var activity in activities.WithCancellation(cancellationToken))
        {
            foreach (var activitySummary in CreateActivitySummaries(activity, getScoroUserIdByTimelineKey, dayStartShift, logger, startingTags))
            {
                var (key, duration, label) = activitySummary;
                if (tagsDictionary.TryGetValue(key, out var existing))
                {
                    tagsDictionary[key] = (existing.duration.Add(duration), existing.label);
                }
                else
                {
                    tagsDictionary.Add(key, (duration, label));
                }
            }
        }
        foreach (var (key, (duration, tag)) in tagsDictionary)
        {
            yield return new TagDaySummary(
                key.ScoroUserId,
                key.Date,
                key.ScoroTaskId,
                key.IsBillable,
                key.Notes,
                duration,
                tag);
        }
    }

    public static IEnumerable<(TagDaySummaryKey key, TimeSpanMinutes duration, string label)> CreateActivitySummaries(this ActivityReportActivity activity,
        Func<string, int> getScoroUserIdByTimelineKey,
        DayStartShift dayStartShift,
        ILogger logger,
        string[] startingTags)
    {
        var activityInterval = new Interval<DateTimeSeconds>(activity.StartTime.DateTime, activity.EndTime.DateTime);
        var dayIntervals = activityInterval.GetTimeIntervalsByShiftedDay(dayStartShift);

        foreach (var (date, activityTimeInterval) in dayIntervals)
        {
            // The task id depends only on the activity name, so every day piece of one activity is
            // either kept or skipped together.
            var taskId = GetTaskIdFromTag(activity.Name!, logger, activity.IsBillable ?? false, startingTags);
            if (taskId is not { } id)
            {
                continue;
            }

            var key = new TagDaySummaryKey(
                getScoroUserIdByTimelineKey!(activity.TimelineKey),
                date,
                taskId,
                activity.IsBillable ?? false,
                activity.Notes);

            var duration = activityTimeInterval.End - activityTimeInterval.Start;

            // The cast truncates each piece on its own before summing, so a 90-second piece adds 1
            // minute and a sub-minute piece adds 0.
            yield return (key, new TimeSpanMinutes((long) duration.TotalMinutes), activity.Name!);
        }
    }

    private static int? GetTaskIdFromTag(this string activityName, ILogger logger, bool billable, string[] startingTags)
    {
        if (activityName == null || !activityName.StartsWith(TagUtil.GetDisplayKey(startingTags)))
        {
            return null;
        }

        if (activityName.Contains('#') is false)
        {
            logger.LogInformation("Could not get task id from activity name " + activityName);
            return null;
        }

        if (billable)
        {
            // Removes the billable suffix so the task token is not left with a trailing comma,
            // e.g. "#123, <billable label>" becomes "#123".
            activityName = activityName.Replace(", " + Labels.TagLabels.Billable, string.Empty);
        }

        var taskTag = activityName.Split(' ').Last(t => t.Contains('#'));

        // The first character is dropped on the assumption that it is '#', so "#123" gives 123
        // while "x#12" fails to parse and yields null.
        if (int.TryParse(taskTag.Substring(1, taskTag.Length - 1), out var taskId))
        {
            return taskId;
        }
        return null;
    }

    /// <summary>
    /// Record value equality lets equal field values share one dictionary entry.
    /// </summary>
    public record TagDaySummaryKey(
        int ScoroUserId,
        DateOnly Date,
        int? ScoroTaskId,
        bool IsBillable,
        string Notes);
}
