/*
 * Turns a stream of activity report entries into per-day time totals. Each activity is split into
 * intervals at the shifted day boundary, and its name is parsed as a tag combination. The minutes
 * are then summed per user, date, project fields, billability and notes. Nothing is yielded until
 * the whole input has been read, because totals are only final after the last activity.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using TagDaySummariesByKey = System.Collections.Generic.Dictionary<CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries.TagDaysSummariesFactory.TagDaySummaryKey, (Oblatix.CyveTor.Shared.Time.TimeSpanMinutes Minutes, string Name)>;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;

public static class TagDaysSummariesFactory
{
    public static async IAsyncEnumerable<TagDaySummary> CreateSummariesAsync(IAsyncEnumerable<ActivityReportActivity> activities, Func<string, int> getFreshBooksUserIdByTimelineKey, DayStartShift dayStartShift, ILogger logger, string[] startingTags, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var aggregatedMinutesAndNames = new TagDaySummariesByKey();

        // The token is passed to the source enumerator, so cancelling takes effect in
        // MoveNextAsync.
        var activitiesEnumerator = activities.WithCancellation(cancellationToken).GetAsyncEnumerator();

        await using (activitiesEnumerator)
        {
            while (await activitiesEnumerator.MoveNextAsync())
            {
                var activity = activitiesEnumerator.Current;
                var activitySummaries = activity.CreateActivitySummaries(getFreshBooksUserIdByTimelineKey, startingTags, dayStartShift, logger);

                foreach (var summary in activitySummaries)
                {
                    var (key, minutes, name) = summary;

                    // On a repeated key the minutes add up but the first name seen is kept, so
                    // differently named activities with equal key fields merge under one name.
                    if (aggregatedMinutesAndNames.TryGetValue(key, out var minutesAndName))
                        aggregatedMinutesAndNames[key] = (minutesAndName.Minutes.Add(minutes), minutesAndName.Name);
                    else
                        aggregatedMinutesAndNames.Add(key, (minutes, name));
                }
            }
        }

        foreach (var (key, (minutes, name)) in aggregatedMinutesAndNames)
            yield return new TagDaySummary(key.FreshBooksUserId, key.Date, key.ProjectId, key.ServiceId, key.IsBillable, key.Notes, minutes, name);
    }

    /// <summary>
    /// Value equality over all six fields is what lets the dictionary merge summaries.
    /// </summary>
    public record TagDaySummaryKey(
        int FreshBooksUserId,
        DateOnly Date,
        int? ProjectId,
        int? ServiceId,
        bool IsBillable,
        string? Notes);

    public static IEnumerable<(TagDaySummaryKey Key, TimeSpanMinutes Minutes, string Name)> CreateActivitySummaries(
        this ActivityReportActivity activity,
        Func<string, int> getFreshBooksUserIdByTimelineKey,
        string[] startingTags,
        DayStartShift dayStartShift,
        ILogger logger)
    {
        // An activity crossing a shifted day boundary gives one interval per day, keyed by that
        // day's date.
        var intervalsByShiftedDay = new Interval<DateTimeSeconds>(activity.StartTime.DateTime, activity.EndTime.DateTime)
            .GetTimeIntervalsByShiftedDay(dayStartShift);

        foreach (var intervalByDay in intervalsByShiftedDay)
        {
            if (!FreshBooksTagFormatter.TryParseTagCombination(activity.Name, startingTags, logger, out var freshBooksUserId, out var projectId))
                continue;

            var key = new TagDaySummaryKey(getFreshBooksUserIdByTimelineKey.Invoke(activity.TimelineKey),
                intervalByDay.Key,
                freshBooksUserId,
                projectId,
                activity.IsBillable ?? false,
                activity.Notes);

            // The cast truncates each day's part on its own, so 90.7 minutes counts as 90 and a
            // 40-second piece as 0.
            yield return new(key, new TimeSpanMinutes((long)((intervalByDay.Value.End - intervalByDay.Value.Start).TotalMinutes)), activity.Name);
        }
    }
}
