/*
 * Sums the time of tagged activities into one total for each combination of user, shifted day,
 * charge target, billable flag and notes. CreateSummariesAsync reads the activity stream and asks
 * CreateActivitySummaries to split each activity by shifted day into keyed pieces. It adds the
 * pieces into a dictionary and yields the summaries only after the whole input has been read.
 */
using Connectwise.Model;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;

public static class TagDaysSummariesFactory
{
    /// <summary>
    /// Record equality compares all six fields, so pieces merge only when every field matches,
    /// including an exact match on Notes.
    /// </summary>
    public record TagDaySummaryKey(
        string ConnectWiseUserId,
        DateOnly Date, 
        int? ChargeToId, 
        TimeEntry.ChargeToTypeEnum? ChargeToType,
        bool IsBillable,
        string Notes);

    public static async IAsyncEnumerable<TagDaySummary> CreateSummariesAsync(
        IAsyncEnumerable<ActivityReportActivity> activities,
        Func<string, string> getConnectWiseUserIdByTimelineKey,
        DayStartShift dayStartShift,
        ILogger logger,
        string[] startingTags,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var summaryDictionary = new Dictionary<TagDaySummaryKey, (TimeSpanMinutes timeSpan, string tagName)>();

        await foreach (var activity in activities.WithCancellation(cancellationToken))
        {
            foreach (var (key, timeSpan, tagName) in activity.CreateActivitySummaries(getConnectWiseUserIdByTimelineKey, dayStartShift, logger, startingTags))
            {
                if (summaryDictionary.TryGetValue(key, out var existing))
                {
                    // The key has no tag name, so a merged total keeps the name of the first piece
                    // added under that key.
                    summaryDictionary[key] = (existing.timeSpan.Add(timeSpan), existing.tagName);
                }
                else
                {
                    summaryDictionary.Add(key, (timeSpan, tagName));
                }
            }
        }
        
        // Nothing is yielded until the input stream ends, so the caller gets no summaries before
        // that.
        foreach (var (key, (timeSpan, name)) in summaryDictionary)
        {
            yield return new TagDaySummary(
                key.ConnectWiseUserId,
                name,
                key.Date,
                key.ChargeToId,
                key.ChargeToType,
                key.IsBillable,
                key.Notes,
                timeSpan);
        }
    }

    public static IEnumerable<(TagDaySummaryKey key, TimeSpanMinutes timeSpan, string tagName)> CreateActivitySummaries(this ActivityReportActivity activity, Func<string, string> getConnectWiseUserIdByTimelineKey, DayStartShift dayStartShift, ILogger logger, string[] startingTags)
    {
        var timeIntervalsByDayStartShift = new Interval<DateTimeSeconds>(activity.StartTime.DateTime,
                activity.EndTime.DateTime)
            .GetTimeIntervalsByShiftedDay(dayStartShift);

        foreach (var (date, timeInterval) in timeIntervalsByDayStartShift)
        {
            // The tag check depends only on the activity, but it runs again for each day piece.
            if (ConnectWiseTagFormatter.IsConnectWiseTag(activity.Name, startingTags, logger))
            {
                var isParsed = ConnectWiseTagFormatter.TryParseTagCombination(
                    activity.Name, 
                    out var chargeToId, 
                    out var chargeToType);

                var connectWiseUserId = getConnectWiseUserIdByTimelineKey(activity.TimelineKey);
                
                var key = new TagDaySummaryKey(
                    connectWiseUserId,
                    date,
                    isParsed ? chargeToId : null,
                    isParsed ? chargeToType : null,
                    activity.IsBillable ?? false, 
                    activity.Notes);
                
                yield return (
                    key,
                    new TimeSpanMinutes((long)(timeInterval.End - timeInterval.Start).TotalMinutes),
                    activity.Name);
            }
        }
    }
}
