/*
 * Splits day summaries into local time entries and unmatched leftovers. Each summary's ScoroTaskId
 * is looked up against the EventId of the given tasks. Both output arrays keep the input order,
 * and every summary lands in exactly one of them.
 */
using System.Collections.Generic;
using System.Linq;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;

namespace CyveTor.Server.Plugins.Scoro.Sync.LocalTime;

public static class LocalTimeEntryFactory
{
    public static LocalTimeEntries CreateLocalTimeEntries(TagDaySummary[] daySummaries, ScoroTask[] tasks)
    {
        var entries = new List<LocalTimeEntry>();
        var missing = new List<TagDaySummary>();
        // ToDictionary throws if two tasks share an EventId.
        var taskDictionary = tasks.ToDictionary(x => x.EventId);

        foreach (var daySummary in daySummaries)
        {
            // A summary with no task id, or with an id naming a task not in the list, falls
            // through to missing.
            if (daySummary.ScoroTaskId is { } taskId &&
                taskDictionary.TryGetValue(taskId, out var task))
            {
                entries.Add(
                    new LocalTimeEntry(
                        daySummary.ScoroUserId,
                        daySummary.Date,
                        task.EventId,
                        daySummary.Notes,
                        daySummary.Duration
                    )
                );
                continue;
            }

            missing.Add(daySummary);
        }

        return new LocalTimeEntries(entries.ToArray(), missing.ToArray());
    }
}
