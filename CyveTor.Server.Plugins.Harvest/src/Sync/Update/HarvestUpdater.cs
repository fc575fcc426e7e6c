/*
 * Applies a batch of Harvest time entry changes one at a time and streams one report for each
 * change. Each change is a delete, a create or an update, depending on which side of its
 * HarvestUpdate is set. A failure is caught into that change's report, so later changes still run.
 * Created and deleted entries are gathered during the loop and, once every report has been
 * yielded, handed to the synced-entries provider. Each created entry is then sent once more
 * through the tag-stripping update.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;

namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

public class HarvestUpdater
{
    private readonly DataProvider _dataProvider;
    private readonly HarvestSyncedTimeEntriesProvider _syncedTimeEntriesProvider;

    public HarvestUpdater(DataProvider dataProvider, HarvestSyncedTimeEntriesProvider syncedTimeEntriesProvider)
    {
        _dataProvider = dataProvider;
        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
    }

    /// <summary>
    /// Updates all given <see cref="HarvestUpdate"/> consecutively.
    /// </summary>
    /// <param name="useStartEndForTimeEntry">
    /// Use start/end when creating/updating time entry (if false it will use duration)
    /// </param>
    public async IAsyncEnumerable<HarvestUpdateReport> UpdateAsync(
        HarvestUpdate[] updates,
        bool useStartEndForTimeEntry,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // These lists are used only after the loop ends, and an async iterator runs that code only
        // when the caller enumerates to the end, so stopping early skips the bookkeeping.
        var harvestTimeEntries = new List<TimeEntry>();
        var harvestSyncedTimeEntries = new List<HarvestTimeEntrySave>();

        foreach (var update in updates)
        {
            // The report is built before the try so the catch can attach the exception to it, and
            // its time is taken when this change starts.
            HarvestUpdateReport? harvestUpdateReport = new(update, null, Clock.DateTimeUtcNow());

            try
            {
                switch (update)
                {
                    // After is null use case.
                    case { After: null } when update.Before != null:
                        {
                            // A failure here, including a missing Id, is caught below, and the
                            // entry is then not added to the deleted list.
                            await _dataProvider.DeleteTimeEntryAsync(update.Before.Id!.Value, cancellationToken)
                                .ConfigureAwait(false);
                            
                            harvestSyncedTimeEntries.Add(new HarvestTimeEntrySave(update.Before.SpentDate, update.Before.Id.Value));

                            break;
                        }
                    // Before is null use case.
                    case { Before: null } when update.After != null:
                        {
                            var harvestTimeEntry = await _dataProvider
                                .CreateTimeEntryAsync(update.After, useStartEndForTimeEntry, cancellationToken)
                                .ConfigureAwait(false);
                            if (harvestTimeEntry != null)
                            {
                                harvestTimeEntries.Add(harvestTimeEntry);
                            }

                            // The report carries the entry as the data provider returned it, so
                            // the caller sees its assigned Id; when creation returns null, After
                            // in the report becomes null.
                            harvestUpdateReport = harvestUpdateReport with {
                                Update = harvestUpdateReport.Update with { After = harvestTimeEntry }
                            };

                            break;
                        }
                    // Both input time entries are not null.
                    case { Before: not null, After: not null }:
                        {
                            // Updates are added to neither list, so the synced-entries call below
                            // receives nothing for them.
                            await _dataProvider
                                .UpdateTimeEntryAsync(update.After, useStartEndForTimeEntry, cancellationToken)
                                .ConfigureAwait(false);
                            break;
                        }
                    // Reached only when both Before and After are null; the catch below turns this
                    // into the report's exception instead of ending the enumeration.
                    default:
                        throw new InvalidOperationException("Harvest time entries not set");
                }
            }
            catch (Exception e)
            {
                harvestUpdateReport = harvestUpdateReport with { Exception = e };
            }

            yield return harvestUpdateReport;
        }

        // Created entries go in the first array and deleted ones in the second, each reduced to
        // its spent date and Id.
        await _syncedTimeEntriesProvider.UpdateHarvestSyncedTimeEntriesAsync(harvestTimeEntries.Select(x => new HarvestTimeEntrySave(x.SpentDate, x.Id.Value)).ToArray(), [.. harvestSyncedTimeEntries], cancellationToken).ConfigureAwait(false);
        
        // Runs only after the synced store has been updated, and saves each created entry a second
        // time with its notes passed through the tag removal.
        foreach (var entry in harvestTimeEntries)
        {
            await UpdateTimeEntryWithCyveTorTagAsync(entry, useStartEndForTimeEntry, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UpdateTimeEntryWithCyveTorTagAsync(TimeEntry timeEntry, bool useStartEndForTimeEntry, CancellationToken cancellationToken)
    {
        // Only a trailing " [CyveTor]" is cut; notes without that ending are sent as they are.
        var harvestTimeEntryWithoutCyveTorTag = timeEntry with { Notes = timeEntry.Notes.RemoveEnd(" [CyveTor]") };
        await _dataProvider.UpdateTimeEntryAsync(harvestTimeEntryWithoutCyveTorTag, useStartEndForTimeEntry, cancellationToken).ConfigureAwait(false);
    }
}
