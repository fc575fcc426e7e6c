/*
 * Applies a batch of time-entry changes through the data provider and yields one report per change
 * as soon as that change is handled. Errors are caught per change and carried in its report, so
 * later changes still run. After the last report, created and deleted entries are recorded with
 * the synced-entries provider, and then each created entry's note is rewritten. A consumer that
 * stops enumerating early skips that final step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Server.Plugins.FreshBooks.DataAccess;
using CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;
using static Oblatix.CyveTor.Shared.TimeProviders.Clock;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.Update;

public class FreshBooksUpdater
{
	private readonly DataProvider _dataProvider;
	private readonly FreshBooksSyncedTimeEntriesProvider _syncedTimeEntriesProvider;

	public FreshBooksUpdater(DataProvider dataProvider,
		FreshBooksSyncedTimeEntriesProvider syncedTimeEntriesProvider)
	{
		_dataProvider = dataProvider;
		_syncedTimeEntriesProvider = syncedTimeEntriesProvider;
	}

	public async IAsyncEnumerable<FreshBooksUpdateReport> UpdateAsync(FreshBooksUpdate[] updates,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// Holds the entries returned by the provider, not the inputs. A null result is left out,
		// so it is neither recorded nor rewritten.
		var createdTimeEntries = new List<DataAccess.Models.FreshBooksTimeEntry>();
		var deletedTimeEntries = new List<FreshBooksTimeEntrySave>();

		foreach (var update in updates)
		{
			// The timestamp is taken before the provider call. On failure, the exception is added
			// later to a copy of this report.
			var report = new FreshBooksUpdateReport(update, null, DateTimeUtcNow());

			try
			{
				// Created
				if (update is { Before: null, After: not null })
				{
					var savedEntry = await _dataProvider.CreateTimeEntryAsync(update.After, cancellationToken)
						.ConfigureAwait(false);

					if (savedEntry is not null)
					{
						createdTimeEntries.Add(savedEntry);
					}
				}

				// Updated
				else if (update is { Before: not null, After: not null })
				{
					await _dataProvider.UpdateTimeEntryAsync(update.After, cancellationToken).ConfigureAwait(false);
				}

				// Deleted
				else if (update is { Before: not null, After: null })
				{
					// A null Id makes .Value throw, which is caught and reported like any provider
					// error.
					await _dataProvider.DeleteTimeEntryAsync(update.Before.Id!.Value, cancellationToken)
						.ConfigureAwait(false);

					deletedTimeEntries.Add(new FreshBooksTimeEntrySave(update.Before.StartedAt.ToDateOnly(),
						update.Before.Id.Value));
				}

				else
				{
					// With both sides null, the change is reported as failed rather than skipped.
					throw new InvalidOperationException("FreshBooks time entries not set");
				}
			}
			catch (Exception e)
			{
				report = report with {Exception = e};
			}

			yield return report;
		}

		// Runs outside the per-change catch, so a failure here, such as a created entry without an
		// Id, ends the enumeration with an exception.
		await _syncedTimeEntriesProvider.UpdateFreshBooksSyncedTimeEntriesAsync(createdTimeEntries
					.Select(x => new FreshBooksTimeEntrySave(x.StartedAt.ToDateOnly(), x.Id!.Value)).ToArray(),
				deletedTimeEntries.ToArray(), cancellationToken)
			.ConfigureAwait(false);

		foreach (var freshBooksTimeEntry in createdTimeEntries)
		{
			await UpdateTimeEntryWithCyveTorTagAsync(freshBooksTimeEntry, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task UpdateTimeEntryWithCyveTorTagAsync(DataAccess.Models.FreshBooksTimeEntry timeEntry,
		CancellationToken cancellationToken)
	{
		// Rewrites the note with the " [CyveTor]" ending removed.
		await _dataProvider.UpdateTimeEntryAsync(timeEntry with
		{
			Note = timeEntry.Note.RemoveEnd(" [CyveTor]")
		}, cancellationToken).ConfigureAwait(false);
	}
}
