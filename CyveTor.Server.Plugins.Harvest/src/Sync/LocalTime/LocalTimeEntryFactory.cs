/*
 * Splits tag day summaries into local time entries and the summaries that cannot become entries
 * because a project or task id is absent.
 */
using CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.Harvest.Sync.LocalTime;

public static class LocalTimeEntryFactory
{
    public static LocalTimeEntries CreateLocalTimeEntries(
        TagDaySummary[] daySummaries)
    {
        var localTimeEntries = new List<LocalTimeEntry>();
        var missingProjects = new List<TagDaySummary>();

        foreach (var summary in daySummaries)
        {
            // An entry needs both ids. A summary with ProjectId set but TaskId null goes to the
            // missing list. A null summary also fails this test and is added to that list as null.
            if (summary?.ProjectId != null && summary.TaskId != null)
            {
                localTimeEntries.Add(new LocalTimeEntry(
                    summary.HarvestUserId,
                    summary.Date,
                    (long)summary.ProjectId,
                    (long)summary.TaskId,
                    summary.Notes,
                    summary.IsBillable,
                    summary.StartTime,
                    summary.EndTime,
                    summary.Duration));

                continue;
            }

            missingProjects.Add(summary);
        }

        // Both arrays keep the order of the input summaries.
        return new LocalTimeEntries(localTimeEntries.ToArray(), missingProjects.ToArray());
    }
}
