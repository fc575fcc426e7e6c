/*
 * Turns per-day tag summaries into local time entries and sets aside those that cannot be matched
 * to a known project and service. CreateLocalTimeEntries looks up each summary by its project id
 * and service id, fills in the client id from the matched project, and returns matched and
 * unmatched summaries in separate arrays. ToTimeEntry then maps one local entry to a
 * FreshBooksTimeEntry.
 */
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.LocalTime;

public record LocalTimeEntries(LocalTimeEntry[] Entries, TagDaySummary[] Missing);

public record LocalTimeEntry(
    int FreshBooksUserId,
    DateOnly Date,
    int ProjectId,
    int? ServiceId,
    int? ClientId,
    string? Notes,
    bool Billable,
    TimeSpanMinutes Duration)
{
    public static FreshBooksTimeEntry ToTimeEntry(LocalTimeEntry local)
    {
        return new FreshBooksTimeEntry(
            null,
            local.ProjectId,
            local.ServiceId,
            local.ClientId,
            local.Date.ToDateTime(TimeOnly.MinValue),
            (long)(int)((long)local.Duration * 60),
            local.FreshBooksUserId,
            local.Notes,
            local.Billable,
            true);
    }
}

public static class LocalTimeEntryFactory
{
    public static LocalTimeEntries CreateLocalTimeEntries(TagDaySummary[] daySummaries,
        Dictionary<ProjectServiceIdsKey, ProjectAndService> serviceWithProjectByIds)
    {
        var timeEntries = new List<LocalTimeEntry>();
        var missing = new List<TagDaySummary>();
        foreach (var summary in daySummaries)
        {
            // A summary with no project id goes straight to Missing; a null service id still forms
            // a valid key, so a project-only match works.
            if (summary.ProjectId.HasValue &&
                serviceWithProjectByIds.TryGetValue(new ProjectServiceIdsKey(summary.ProjectId.Value, summary.ServiceId), out var right))
            {
                timeEntries.Add(new LocalTimeEntry(
                    summary.FreshBooksUserId,
                    summary.Date,
                    summary.ProjectId.Value,
                    summary.ServiceId,
                    right.Project.ClientId,
                    summary.Notes,
                    summary.IsBillable,
                    summary.Duration));
            }
            else
            {
                missing.Add(summary);
            }
        }

        return new LocalTimeEntries(timeEntries.ToArray(), missing.ToArray());
    }
}
