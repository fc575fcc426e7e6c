using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.Jira.Sync.LocalTime;

/// <summary>
/// The time one Jira user spent on one issue on one day with one note: what one worklog should
/// hold.
/// </summary>
public record LocalTimeEntry(string JiraAccountId, DateOnly Date, string IssueKey, bool IsBillable, string? Notes, TimeSpanMinutes Duration)
{
    /// <summary>
    /// A new worklog (no id yet) that starts at the beginning of the entry's day.
    /// </summary>
    public static Worklog ToWorklog(LocalTimeEntry entry)
    {
        var seconds = (int)(long)entry.Duration * 60;
        return new Worklog(null, seconds, entry.Date.ToDateTime(TimeOnly.MinValue), null, null, entry.Notes,
            new JiraUser(string.Empty, null, entry.JiraAccountId), entry.IssueKey, entry.IsBillable, entry.IsBillable ? seconds : 0);
    }
}

public static class LocalTimeEntryFactory
{
    /// <summary>
    /// Day summaries of known issues become entries, one per user, day, issue and note (billable
    /// and non-billable time of one such key are added up, billable if any of it is); summaries
    /// with no issue key, or one not among issueKeys, are returned as missing.
    /// </summary>
    public static LocalTimeEntries CreateLocalTimeEntries(TagDaySummary[] daySummaries, ISet<string?> issueKeys)
    {
        var missing = daySummaries.Where(x => x.JiraIssueKey == null || !issueKeys.Contains(x.JiraIssueKey)).ToArray();
        var entries = daySummaries
            .Except(missing)
            .GroupBy(x => (x.JiraAccountId, x.Date, IssueKey: x.JiraIssueKey!, Notes: string.IsNullOrEmpty(x.Notes) ? null : x.Notes))
            .Select(g => new LocalTimeEntry(g.Key.JiraAccountId, g.Key.Date, g.Key.IssueKey, g.Any(x => x.IsBillable), g.Key.Notes,
                g.Aggregate(TimeSpanMinutes.Zero, (sum, x) => sum + x.Duration)))
            .ToArray();
        return new LocalTimeEntries(entries, missing);
    }
}
