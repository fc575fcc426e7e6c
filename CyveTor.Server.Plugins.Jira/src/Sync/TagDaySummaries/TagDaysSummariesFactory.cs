/*
 * Rolls a stream of activity report entries up into per-account, per-day, per-issue minute totals
 * for Jira. Each activity is split at shifted day boundaries, and its issue key is parsed from its
 * name. Pieces that share a key are summed in one dictionary. Summaries are yielded only after the
 * whole input stream has been read.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;

public static class TagDaysSummariesFactory
{
    public static async IAsyncEnumerable<TagDaySummary> CreateSummariesAsync(IAsyncEnumerable<ActivityReportActivity> activities, 
        Func<string, string> getJiraUserIdByTimelineKey, DayStartShift dayStartShift, 
        ILogger logger, string[] startingTags, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Record keys compare by value, so activities with equal account, date, issue, billable
        // flag and notes merge. For example, 30 and 45 minutes give one 75-minute summary.
        Dictionary<TagDaySummaryKey, TimeSpanMinutes> summaries = [];
        await foreach (var activity in activities.WithCancellation(cancellationToken))
        {
            foreach(var (key, minutes) in CreateActivitySummaries(activity, getJiraUserIdByTimelineKey, dayStartShift, logger, startingTags))
            {
                if(summaries.TryGetValue(key, out var totalMinutes))
                {
                    summaries[key] = totalMinutes.Add(minutes);
                } else
                {
                    summaries.Add(key, minutes);
                }
            }
        }
        // Output order follows dictionary enumeration, not input order.
        foreach(var (key, minutes) in summaries)
        {
            yield return new TagDaySummary(key.JiraAccountId, key.Date, key.JiraIssueKey, key.IsBillable, key.Notes, minutes);
        }
    }

    public static IEnumerable<(TagDaySummaryKey, TimeSpanMinutes)> CreateActivitySummaries(this ActivityReportActivity activity, 
        Func<string, string> getJiraUserIdByTimelineKey, DayStartShift dayStartShift, ILogger logger, string[] startingTags)
    {
        // An activity that crosses the shifted day start yields one piece per day, and each piece
        // is dated separately.
        var timeByDate = new Interval<DateTimeSeconds>((DateTimeSeconds)activity.StartTime.DateTime, (DateTimeSeconds)activity.EndTime.DateTime).GetTimeIntervalsByShiftedDay(dayStartShift);

        foreach (var (date, time) in timeByDate)
        {
            // The cast truncates fractional minutes, so 90.9 minutes becomes 90. A missing
            // billable flag counts as false.
            yield return (new TagDaySummaryKey(getJiraUserIdByTimelineKey(activity.TimelineKey), date, GetIssueKey(
                activity.Name, logger, startingTags), activity.IsBillable ?? false, activity.Notes), new TimeSpanMinutes((long)(time.End - time.Start).TotalMinutes));
        }
    }

    private static string? GetIssueKey(this string activityName, ILogger logger, string[] startingTags)
    {
        // Rejected names still contribute time, grouped under a null issue key.
        if (activityName == null || (startingTags != null && !activityName.StartsWith(TagUtil.GetDisplayKey(startingTags), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        if (!activityName.Contains('#'))
        {
            logger.LogInformation("Could not get issue key from activity name " + activityName);
            return null;
        }

        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(activityName);

        var displayName = TagUtil.GetDisplayNameWithoutLabels(tags).LastOrDefault();
        // Takes the last word containing '#' in the last display name and drops that word's first
        // character, so "#ABC-1" yields "ABC-1".
        return displayName?.Split(' ').LastOrDefault(t => t.Contains('#'))?[1..];
    }

    public record TagDaySummaryKey(string JiraAccountId, DateOnly Date, string? JiraIssueKey, bool IsBillable, string? Notes);
}

public record TagDaySummary(string JiraAccountId, DateOnly Date, string? JiraIssueKey, bool IsBillable, string? Notes, TimeSpanMinutes Duration);
