/*
 * Applies a batch of ConnectWise time-entry changes in order, choosing the operation from which of
 * Before and After is set: only After creates, both set updates, only Before deletes. Each change
 * yields a report as soon as it is done, and a failure is stored in that report instead of
 * stopping the batch. After the last report, created and deleted entries are passed to the
 * synced-entries provider, and then each created entry goes through
 * UpdateTimeEntryWithCyveTorTagAsync. That closing work runs only if the caller enumerates the
 * whole sequence.
 */
using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;
using Connectwise.Client;
using Connectwise.Model;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public class ConnectWiseUpdater
{
    private readonly IDataProvider _dataProvider;
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;
    private readonly ConnectWiseSyncedTimeEntriesProvider _syncedTimeEntriesProvider;

    public ConnectWiseUpdater(
        IDataProvider dataProvider,
        GlobalAppSettings appSettings,
        IE ie,
        ConnectWiseSyncedTimeEntriesProvider syncedTimeEntriesProvider)
    { 
        _dataProvider = dataProvider;
        _appSettings = appSettings;
        _ie = ie;
        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
    }
    
    public async IAsyncEnumerable<ConnectWiseUpdateReport> UpdateAsync(
        ConnectWiseUpdate[] updates,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Built once per call from the current settings snapshot, then shared by every API call in
        // the loop.
        var configuration = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(
            _appSettings.GetSnapshot(), _ie);

        // Holds only entries created in this call, as returned by the server.
        var timeEntries = new List<TimeEntry>();
        var updatesToDelete = new List<ConnectWiseTimeEntrySave>();
        foreach (var update in updates)
        {
            // The timestamp is taken before the API call, and the report starts with no exception.
            ConnectWiseUpdateReport report = new(update, Exception: null, Clock.DateTimeUtcNow());
            try
            {
                if (update is { After: not null, Before: null })
                {
                    var savedTimeEntry = await _dataProvider.CreateTimeEntry(configuration, update.After, cancellationToken).ConfigureAwait(false);
                    timeEntries.Add(savedTimeEntry);
                    // Swaps in the saved entry so the report carries server-set values such as its
                    // Id.
                    report = report with { Update = report.Update with { After = savedTimeEntry }};
                }
                else if (update is { Before: not null, After: not null})
                {
                    // Updated entries go into neither list, so the sync record and the tagging
                    // step skip them.
                    await _dataProvider.UpdateTimeEntryAsync(configuration, update.After, cancellationToken).ConfigureAwait(false);
                }
                else if (update is { Before: not null, After: null})
                {
                    await _dataProvider.DeleteTimeEntryAsync(configuration, update.Before.Id, cancellationToken).ConfigureAwait(false);
                    // The deletion is keyed by the date of Before.TimeStart plus the entry Id.
                    updatesToDelete.Add(new ConnectWiseTimeEntrySave(update.Before.TimeStart.ToDateOnly(), update.Before.Id));
                }
                else
                {
                    // Thrown when both sides are null; the catch below turns it into a reported
                    // failure.
                    throw new InvalidOperationException("ConnectWise time entries not set");
                }
            }
            catch (Exception exception)
            {
                // A failed create never reaches timeEntries, so it is left out of the sync record
                // and tagging.
                report = report with { Exception = exception };
            }

            yield return report;
        }

        // Runs once after the loop; an exception here reaches the caller instead of a report.
        await _syncedTimeEntriesProvider.UpdateConnectWiseSyncedTimeEntriesAsync(
            (from x in timeEntries
                select new ConnectWiseTimeEntrySave(x.TimeStart.ToDateOnly(), x.Id)).ToArray(),
            updatesToDelete.ToArray(), 
            cancellationToken).ConfigureAwait(false);

        foreach (var entry in timeEntries)
        {
            await UpdateTimeEntryWithCyveTorTagAsync(entry, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds its own configuration, so it can also be called outside UpdateAsync; it changes Notes
    /// on the passed entry.
    /// </summary>
    public async Task UpdateTimeEntryWithCyveTorTagAsync(TimeEntry timeEntry, CancellationToken cancellationToken)
    {
        var configuration = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(
            _appSettings.GetSnapshot(), _ie);
        
        // Drops a trailing " [CyveTor]" from the notes before saving them.
        timeEntry.Notes = timeEntry.Notes.RemoveEnd(" [CyveTor]");
        await _dataProvider.UpdateTimeEntryNotesAsync(configuration, timeEntry, cancellationToken).ConfigureAwait(false);
    }
}
