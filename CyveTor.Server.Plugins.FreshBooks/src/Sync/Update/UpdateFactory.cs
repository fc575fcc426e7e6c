/*
 * Reconciles local time entries with remote FreshBooks entries and produces (old, new) update
 * pairs. Both sides map to the same composite key; matching pairs are compared on duration, remote
 * entries without a local match get a null replacement, and local entries left unmatched become
 * new entries with no old side.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.FreshBooks.Sync.LocalTime;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.Update;

public static class UpdateFactory
{
    public static FreshBooksUpdate[] CreateUpdates(LocalTimeEntry[] localEntries, DataAccess.Models.FreshBooksTimeEntry[] remoteEntries)
    {
        var updates = new List<FreshBooksUpdate>();
        // Empty notes become null so that "" and null fall under the same key. ToDictionary throws
        // if two local entries share a key.
        var groupedEntries = localEntries.ToDictionary(lt =>
            new TimeEntryKey(lt.FreshBooksUserId, lt.ProjectId, lt.ServiceId, lt.ClientId, lt.Date,
                string.IsNullOrEmpty(lt.Notes) ? null : lt.Notes, lt.Billable)
        );

        foreach (var remoteEntry in remoteEntries)
        {
            var key = CreateKey(remoteEntry);
            if (groupedEntries.TryGetValue(key, out var localEntry))
            {
                if (localEntry.Duration != TimeSpanSeconds.FromSeconds(remoteEntry.DurationInSeconds))
                {
                    updates.Add(new FreshBooksUpdate(remoteEntry, (remoteEntry with
                    {
                        DurationInSeconds = (int)(long)localEntry.Duration * 60
                    })));
                }

                // Removing the match leaves only unmatched locals for the final step. A second
                // remote entry with the same key then takes the null-replacement branch.
                groupedEntries.Remove(key);
            }
            else
            {
                updates.Add(new FreshBooksUpdate(remoteEntry, null));
            }
        }

        // Each leftover local entry gets " [CyveTor]" appended to its notes, or only that text
        // when its notes are empty.
        updates.AddRange(groupedEntries.Select(x => new
            FreshBooksUpdate(null, LocalTimeEntry.ToTimeEntry(x.Value with
            {
                Notes = string.IsNullOrEmpty(x.Value.Notes) ? " [CyveTor]" : x.Value.Notes + " [CyveTor]",
            }))));

        return updates.ToArray();
    }

    /// <summary>
    /// The remote IdentityId plays the user part and the StartedAt date the date part, so it lines
    /// up with keys built from local entries.
    /// </summary>
    private static TimeEntryKey CreateKey(DataAccess.Models.FreshBooksTimeEntry localTimeEntry) =>
        new(localTimeEntry.IdentityId,
            localTimeEntry.ProjectId,
            localTimeEntry.ServiceId,
            localTimeEntry.ClientId,
            localTimeEntry.StartedAt.ToDateOnly(),
            string.IsNullOrEmpty(localTimeEntry.Note) ? null : localTimeEntry.Note,
            localTimeEntry.Billable);

    private record TimeEntryKey(
        int UserId,
        int ProjectId,
        int? ServiceId,
        int? ClientId,
        DateOnly Date,
        string? Notes,
        bool Billable);
}
