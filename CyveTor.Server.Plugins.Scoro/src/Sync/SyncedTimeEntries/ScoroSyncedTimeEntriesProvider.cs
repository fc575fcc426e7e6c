using CyveTor.Server.Plugins.Scoro.Sync.Update;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;

/// <summary>
/// Keeps one stored record per calendar day listing the time-entry ids already pushed, so a date
/// range can be checked before sending entries again.
/// </summary>
public class ScoroSyncedTimeEntriesProvider(ScoroSyncedTimeEntriesDatabase syncedTimeEntriesDatabase)
{
    private readonly ScoroSyncedTimeEntriesDatabase _syncedTimeEntriesDatabase = syncedTimeEntriesDatabase;

    /// <summary>
    /// Both bounds are inclusive; ids from all days in range are merged, so a duplicate id across
    /// days appears once.
    /// </summary>
    public async Task<HashSet<int>> GetSyncedTimeEntryIdsAsync(DateOnly from, DateOnly to,
        CancellationToken cancellationToken = default) =>
        (await _syncedTimeEntriesDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
        .Where(x => x.Date >= from && x.Date <= to)
        .SelectMany(x => x.SyncedTimeEntryIds)
        .ToHashSet();

    public async Task UpdateScoroSyncedTimeEntriesAsync(ScoroTimeEntrySave[] adds,
        ScoroTimeEntrySave[] deletes,
        CancellationToken cancellationToken = default)
    {
        // Returns before any pruning, so days past the sync window are only removed when there is
        // something to apply; deletes may be null.
        if (adds.Length == 0 && deletes is not { Length: > 0 })
            return;

        var syncedTimeEntriesBeforeUpdate = (await _syncedTimeEntriesDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(x => x.Date);

        // With MaxSyncDays of 30 and today the 31st, days before the 1st are dropped.
        var syncDateLimit = Clock.Today().AddDays(-SyncService.MaxSyncDays);

        foreach (var (date, entries) in syncedTimeEntriesBeforeUpdate)
            if (date < syncDateLimit)
            {
                await _syncedTimeEntriesDatabase.DeleteAsync(entries.Id, cancellationToken).ConfigureAwait(false);
                // Removing while enumerating the same dictionary relies on .NET allowing Remove
                // during enumeration.
                syncedTimeEntriesBeforeUpdate.Remove(date);
            }

        var syncedTimeEntryIdsByDayToAdd = adds
            .GroupBy(x => x.Date)
            .ToDictionary(x => x.Key,
                x => x.Select(y => y.TimeEntryId).ToHashSet() as IReadOnlySet<int>);
        var syncedTimeEntryIdsByDayToDelete = deletes?
            .GroupBy(x => x.Date)
            .ToDictionary(x => x.Key,
                x => x.Select(y => y.TimeEntryId).ToHashSet() as IReadOnlySet<int>) ??
                                              [];
        // Only days named in adds or deletes are touched; other stored days stay unchanged.
        foreach (var date in syncedTimeEntryIdsByDayToAdd.Keys.Union(syncedTimeEntryIdsByDayToDelete.Keys))
        {
            var syncedTimeEntryIdsBeforeUpdate =
                syncedTimeEntriesBeforeUpdate.TryGetValue(date, out var beforeUpdate)
                    ? [..beforeUpdate.SyncedTimeEntryIds]
                    : new HashSet<int>();

            // Deletes run before adds, so an id present in both for one day ends up synced.
            if (syncedTimeEntryIdsByDayToDelete.TryGetValue(date, out var delete))
                syncedTimeEntryIdsBeforeUpdate.ExceptWith(delete);
            if (syncedTimeEntryIdsByDayToAdd.TryGetValue(date, out var add))
                syncedTimeEntryIdsBeforeUpdate.UnionWith(add);

            // An emptied day is deleted rather than saved with no ids; a new day that would be
            // empty is never stored.
            if (syncedTimeEntryIdsBeforeUpdate.Count == 0)
            {
                if (beforeUpdate != null)
                    await _syncedTimeEntriesDatabase.DeleteAsync(beforeUpdate.Id, cancellationToken).ConfigureAwait(false);
                continue;
            }

            beforeUpdate = beforeUpdate != null
                ? beforeUpdate with { SyncedTimeEntryIds = [..syncedTimeEntryIdsBeforeUpdate] }
                : SyncedTimeEntriesByDay.CreateNew(date, [..syncedTimeEntryIdsBeforeUpdate]);

            await _syncedTimeEntriesDatabase.SaveAsync(beforeUpdate, cancellationToken).ConfigureAwait(false);
        }
    }
}
