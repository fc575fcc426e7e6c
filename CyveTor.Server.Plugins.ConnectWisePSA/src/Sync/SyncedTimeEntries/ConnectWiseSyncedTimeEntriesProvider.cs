using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;

using System.Threading;

using Update;

/// <summary>
/// Keeps one stored record per calendar day, holding the ids of entries already sent for that day.
/// </summary>
public class ConnectWiseSyncedTimeEntriesProvider(ConnectWiseSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
{
    /// <summary>
    /// Both bounds are inclusive. Ids from days outside the range are left out, and an id stored
    /// under several days appears once.
    /// </summary>
    public async Task<HashSet<int>> GetSyncedTimeEntryIdsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        var syncedTimeEntriesByDays = await syncedTimeEntriesDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return syncedTimeEntriesByDays.Where(x => x.Date >= from && x.Date <= to).SelectMany(x => x.SyncedTimeEntryIds).ToHashSet();
    }

    public async Task UpdateConnectWiseSyncedTimeEntriesAsync(ConnectWiseTimeEntrySave[] adds, ConnectWiseTimeEntrySave[]? deletes, CancellationToken cancellationToken = default)
    {
        // Returns before any stored data is read, so old days are only purged when there is
        // something to save.
        if (adds.Length == 0 && (deletes is null || deletes.Length == 0))
        {
            // Nothing to do
            return;
        }

        var dbItems = await syncedTimeEntriesDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<DateOnly, SyncedTimeEntriesByDay> days = dbItems.ToDictionary(x => x.Date);

        // Clean up old data
        var today = Clock.Today();
        // Days before this date are deleted from storage and dropped from the lookup, so later
        // steps treat them as new days.
        var firstRelevantDate = today.AddDays(-SyncService.MaxSyncDays);
        foreach ((DateOnly date, SyncedTimeEntriesByDay syncedTimeEntries) in days)
        {
            if (date < firstRelevantDate)
            {
                await syncedTimeEntriesDatabase.DeleteAsync(syncedTimeEntries.Id, cancellationToken).ConfigureAwait(false);
                days.Remove(date);
            }
        }

        // Save added days
        var addsGroupedByDay = adds.GroupBy(x => x.Date);
        Dictionary<DateOnly, IReadOnlySet<int>> addsByDay = addsGroupedByDay.ToDictionary(x => x.Key, x => (IReadOnlySet<int>)x.Select(y => y.TimeEntryId).ToHashSet());

        Dictionary<DateOnly, IReadOnlySet<int>> deletesByDay = deletes is null
            ? new Dictionary<DateOnly, IReadOnlySet<int>>()
            : deletes.GroupBy(x => x.Date).ToDictionary(x => x.Key, x => (IReadOnlySet<int>)x.Select(y => y.TimeEntryId).ToHashSet());


        // Only days touched by an add or a delete are written. Other days keep their stored ids.
        foreach (DateOnly date in addsByDay.Keys.Union(deletesByDay.Keys))
        {
            HashSet<int> newIds = days.TryGetValue(date, out var day)
                ? day.SyncedTimeEntryIds.ToHashSet()
                : new HashSet<int>();
            // Deletes are applied before adds, so an id in both lists stays synced. For example,
            // stored {1,2}, delete {2}, add {2,3} gives {1,2,3}.
            if (deletesByDay.TryGetValue(date, out var deletedIds))
            {
                newIds.ExceptWith(deletedIds);
            }

            if (addsByDay.TryGetValue(date, out var addedIds))
            {
                newIds.UnionWith(addedIds);
            }

            // A day whose last id was removed is deleted rather than saved with an empty array.
            if (newIds.Count > 0)
            {
                // Add/Update the day
                if (day is not null)
                {
                    day = day with { SyncedTimeEntryIds = newIds.ToArray() };
                }
                else
                {
                    day = SyncedTimeEntriesByDay.CreateNew(date, newIds.ToArray());
                }

                await syncedTimeEntriesDatabase.SaveAsync(day, cancellationToken).ConfigureAwait(false);
            }
            else if (day is not null)
            {
                await syncedTimeEntriesDatabase.DeleteAsync(day.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
