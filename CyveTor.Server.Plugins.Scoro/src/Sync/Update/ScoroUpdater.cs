using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;
using static Oblatix.CyveTor.Shared.TimeProviders.Clock;

namespace CyveTor.Server.Plugins.Scoro.Sync.Update;

/// <summary>
/// Sends one user's day of updates to Scoro, records the entries it created and deleted, and then
/// takes the "[CyveTor]" mark off the created ones.
/// </summary>
public class ScoroUpdater
{
    private readonly DataProvider _dataProvider;
    private readonly ScoroSyncedTimeEntriesProvider _syncedTimeEntriesProvider;

    public ScoroUpdater(DataProvider dataProvider, ScoroSyncedTimeEntriesProvider syncedTimeEntriesProvider)
    {
        _dataProvider = dataProvider;
        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
    }

    /// <summary>
    /// A failed update is reported with its exception and does not stop the others.
    /// </summary>
    public async IAsyncEnumerable<ScoroUpdateReport> UpdateAsync(ScoroUpdate[] updates, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var created = new List<ScoroTimeEntry>();
        var deleted = new List<ScoroTimeEntrySave>();
        foreach (var update in updates)
        {
            var report = new ScoroUpdateReport(update, null, DateTimeUtcNow());
            try
            {
                switch (update)
                {
                    case { Before: null, After: not null }:
                        created.Add(await _dataProvider.CreateTimeEntryAsync(update.After, cancellationToken).ConfigureAwait(false));
                        break;
                    case { Before: not null, After: not null }:
                        await _dataProvider.UpdateTimeEntryAsync(update.After, cancellationToken).ConfigureAwait(false);
                        break;
                    case { Before: not null, After: null }:
                        await _dataProvider.DeleteTimeEntryAsync(update.Before.TimeEntryId, cancellationToken).ConfigureAwait(false);
                        deleted.Add(new ScoroTimeEntrySave(update.Before.StartDateTime.ToDateOnly(), update.Before.TimeEntryId));
                        break;
                    default:
                        throw new InvalidOperationException("Scoro time entries not set");
                }
            }
            catch (Exception e)
            {
                report = report with { Exception = e };
            }

            yield return report;
        }

        await _syncedTimeEntriesProvider.UpdateScoroSyncedTimeEntriesAsync(
            created.Select(x => new ScoroTimeEntrySave(x.StartDateTime.ToDateOnly(), x.TimeEntryId)).ToArray(),
            deleted.ToArray(), cancellationToken).ConfigureAwait(false);

        foreach (var timeEntry in created)
        {
            await UpdateTimeEntryWithCyveTorTagAsync(timeEntry, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rewrites the description without its "[CyveTor]" ending.
    /// </summary>
    public Task UpdateTimeEntryWithCyveTorTagAsync(ScoroTimeEntry timeEntry, CancellationToken cancellationToken) =>
        _dataProvider.UpdateTimeEntryAsync(timeEntry with { Description = timeEntry.Description.RemoveEnd("[CyveTor]").TrimEnd() }, cancellationToken);
}
