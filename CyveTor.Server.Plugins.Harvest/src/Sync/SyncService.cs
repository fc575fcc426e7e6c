using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using CyveTor.Server.Plugins.Harvest.Reporting;
using CyveTor.Server.Plugins.Harvest.Settings;
using CyveTor.Server.Plugins.Harvest.Sync.LocalTime;
using CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Harvest.Sync.Update;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CyveTor.Server.Plugins.Harvest.Sync;

/// <summary>
/// Copies tracked work time to Harvest for one user, or for every user when no user is in scope. A
/// single lock serializes all syncs in the process.
/// </summary>
public class SyncService
{
	/// <summary>
	/// Oldest day synced is today minus this many days, so a start date of 60 days ago is clamped
	/// to 31 days back.
	/// </summary>
	public static readonly int MaxSyncDays = 31;

	/// <summary>
	/// Counts finished syncs per user id. A caller that sees the count change while it waits for
	/// the lock returns without syncing again.
	/// </summary>
	private readonly ConcurrentDictionary<int, int> _lastUpdateByUserId = new();
	private readonly IUserDatabase _userDatabase;
	private readonly GlobalAppSettings _appSettings;
	private readonly ILogger<SyncService> _logger;
	private readonly TagDaySummaryReader _daySummaryReader;
	private readonly DataProvider _dataProvider;
	private readonly HarvestUpdater _harvestUpdater;
	private readonly SyncReportService _syncReportService;
	private readonly IUserAccessor _userAccessor;
	private readonly UserContextFactory _userContextFactory;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly HarvestSyncedTimeEntriesProvider _syncedTimeEntriesProvider;
	private readonly AsyncLock _synchronizationLock = new();

	public SyncService(
		IUserDatabase userDatabase,
		GlobalAppSettings appSettings,
		ILogger<SyncService> logger,
		TagDaySummaryReader daySummaryReader,
		DataProvider dataProvider,
		HarvestUpdater harvestUpdater,
		IUserAccessor userAccessor,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		IMultitenancySettings multitenancySettings,
		HarvestSyncedTimeEntriesProvider syncedTimeEntriesProvider,
		SyncReportService syncReportService
	)
	{
		_userDatabase = userDatabase;
		_appSettings = appSettings;
		_logger = logger;
		_daySummaryReader = daySummaryReader;
		_dataProvider = dataProvider;
		_harvestUpdater = harvestUpdater;
		_userAccessor = userAccessor;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_multitenancySettings = multitenancySettings;
		_syncedTimeEntriesProvider = syncedTimeEntriesProvider;
		_syncReportService = syncReportService;
	}

	/// <summary>
	///     Syncs any unsynced entries to Harvest.
	///     A call that had to wait while a sync for the same user completed is skipped.
	/// </summary>
	public async Task SyncActivitiesToHarvest(CancellationToken cancellationToken = default)
	{
		// Remember the update count before waiting, used to synchronize multiple requests
		var lastUserUpdateBeforeLock = _userAccessor.HasValue
			? _lastUpdateByUserId.GetValueOrDefault(_userAccessor.User.UserId)
			: 0;
		// We do not want to fire the sync again for the same request, so we wait until the first completes
		using (await _synchronizationLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			// The count only changes inside the lock, so a difference means a sync for this user
			// finished while this call waited. Background calls with no user always run.
			if (
				_userAccessor.HasValue
				&& _lastUpdateByUserId.TryGetValue(_userAccessor.User.UserId, out var lastUserUpdateAfter)
				&& lastUserUpdateAfter != lastUserUpdateBeforeLock
			)
			{
				// Someone tried the same sync concurrently, do not fire it again
				return;
			}

			// Do the sync
			await DoSyncActivitiesToHarvest(cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task DoSyncActivitiesToHarvest(CancellationToken cancellationToken = default)
	{
		// With no current user, every user is synced. Each user is kept in its own tenant when
		// tenants are enabled.
		var users = _userAccessor.HasValue
			? [_userAccessor.User]
			: await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		if (!_userAccessor.HasValue && _multitenancySettings.Enabled)
		{
			// syncs every tenants
			foreach (var user in users)
			{
				// Each user gets its own context scope so settings and data access resolve to that
				// user's tenant.
				var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
				using (_userContextScopeFactory.Create(userContext))
				{
					await DoSyncActivitiesToHarvestForTenant([user], cancellationToken).ConfigureAwait(false);
				}

				// The count rises even when the tenant sync returned early, because that returns
				// normally. If it throws, the count is left unchanged.
				_lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
			}
		}
		else
		{
			// syncs a tenant
			await DoSyncActivitiesToHarvestForTenant(users, cancellationToken).ConfigureAwait(false);

			foreach (var user in users)
			{
				_lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
			}
		}
	}

	private async Task DoSyncActivitiesToHarvestForTenant(ServerUser[] users, CancellationToken cancellationToken)
	{
		try
		{
			// Get the app settings
			var dynamicAppSettingsSnapshot = _appSettings.GetSnapshot();
			var settings = dynamicAppSettingsSnapshot.GetHarvestSettings();
			// A missing settings object counts as sync disabled.
			if (settings?.SyncToHarvest != true)
			{
				return;
			}

			_logger.LogInformation("Harvest sync started");
			var syncStart = Clock.DateTimeUtcNow();

			// Get the users
			var harvestUsersByServerUserId = GetHarvestUsersByServerIdAsync(users);
			// Users without a Harvest email are left out. If none remain, nothing is read or
			// written and no report is saved.
			if (harvestUsersByServerUserId.Count == 0)
			{
				_logger.LogInformation("No Harvest users configured");
				return;
			}

			// Get the local time entries
			var syncStartDate = dynamicAppSettingsSnapshot.GetHarvestSyncStartDate();
			var today = Clock.Today();
			var minSyncDate = today.AddDays(-MaxSyncDays);
			// A null start date, or one older than the window, falls back to the window start.
			var fromDate = syncStartDate is null || syncStartDate < minSyncDate ? minSyncDate : syncStartDate.Value;
			_logger.LogInformation($"Harvest sync: Syncing from {fromDate}");
			var daySummaryQuery = new TagDaySummaryQuery(
				harvestUsersByServerUserId.Keys.ToArray(),
				fromDate,
				today.AddDays(1)
			);
			var daySummaries = await _daySummaryReader
				.GetAsync(
					daySummaryQuery,
					harvestUsersByServerUserId.ToDictionary(k => k.Key, v => v.Value.UserId),
					cancellationToken
				)
				.ToArrayAsync(cancellationToken)
				.ConfigureAwait(false);
			_logger.LogDebug($"All day summaries {daySummaries.ToJson(Formatting.None)}");
			_logger.LogInformation($"Harvest sync, syncing {daySummaries.Length} days summaries");

			// Get Harvest time entries
			var harvestTimeEntries = await _dataProvider
				.GetTimeEntriesAsync(fromDate, today, cancellationToken)
				.ToArrayAsync(cancellationToken)
				.ConfigureAwait(false);

			// Retrieve the ids of the time entries synced by us from CyveTor
			var cyveTorTimeEntriesIds = await _syncedTimeEntriesProvider
				.GetSyncedTimeEntryIdsAsync(fromDate, today, cancellationToken)
				.ConfigureAwait(false);

			// Get the time entries synced by us from Harvest
			var timeEntriesFromCyveTor = harvestTimeEntries
				.Where(t => cyveTorTimeEntriesIds.Contains(t.Id!.Value) && harvestUsersByServerUserId.Values.Any(u => u.UserId == t.UserId))
				.ToArray();

			// Get the Harvest time entries whose notes end with [CyveTor]
			var notFullySynced = harvestTimeEntries.Where(x => x.Notes?.EndsWith(" [CyveTor]") ?? false).ToArray();
			var useStartEndForTimeEntry = await _dataProvider
				.GetTimeEntryDurationSettings(cancellationToken)
				.ConfigureAwait(false);

			// These entries carry the " [CyveTor]" note suffix. Their ids are saved before the
			// tag update, so if it fails partway they are still recognised as ours next run.
			if (notFullySynced.Length > 0)
			{
				// Store the ids that are not saved yet first, in case the update fails
				var notSavedIds = notFullySynced
					.Where(x => !cyveTorTimeEntriesIds.Contains(x.Id!.Value))
					.Select(x => new HarvestTimeEntrySave(x.SpentDate, x.Id!.Value))
					.ToArray();
				await _syncedTimeEntriesProvider
					.UpdateHarvestSyncedTimeEntriesAsync(notSavedIds, null, cancellationToken)
					.ConfigureAwait(false);
				foreach (var timeEntry in notFullySynced)
				{
					await _harvestUpdater
						.UpdateTimeEntryWithCyveTorTagAsync(timeEntry, useStartEndForTimeEntry, cancellationToken)
						.ConfigureAwait(false);
				}
				// Ids saved above join the set in memory and timeEntriesFromCyveTor is built again
				// from it, so they are updated in this run rather than created a second time.
				cyveTorTimeEntriesIds.UnionWith(notSavedIds.Select(x => x.TimeEntryId));
				timeEntriesFromCyveTor = harvestTimeEntries
					.Where(t => cyveTorTimeEntriesIds.Contains(t.Id!.Value) && harvestUsersByServerUserId.Values.Any(u => u.UserId == t.UserId))
					.ToArray();
			}

			// Create the local time entries from the day summaries
			var localTimeEntries = LocalTimeEntryFactory.CreateLocalTimeEntries(daySummaries);
			_logger.LogDebug($"Harvest sync: All local time entries {localTimeEntries.ToJson(Formatting.None)}");
			_logger.LogInformation(
				$"Harvest sync: Local time entries - entries: {localTimeEntries.Entries.Length},"
					+ $" missing {localTimeEntries.Missing.Length}"
			);

			// Calculate the changes needed to be made in Harvest
			var updates = UpdateFactory.CreateUpdates(
				localTimeEntries.Entries,
				timeEntriesFromCyveTor,
				settings.GroupActivitiesByDay != false
			);

			// Update Harvest
			var syncReports = new List<HarvestUpdateReport>();
			// A created entry has no Before, so the key falls back to After. Each date and user
			// pair is sent to the updater as one batch.
			var groupedUpdates = updates.GroupBy(vg => new
			{
				SpentDate = vg.Before?.SpentDate ?? vg.After.SpentDate,
				UserId = vg.Before?.UserId ?? vg.After.UserId
			});
			foreach (var groupedUpdate in groupedUpdates)
			{
				var reports = await _harvestUpdater
					.UpdateAsync(groupedUpdate.ToArray(), useStartEndForTimeEntry, cancellationToken)
					.ToArrayAsync(cancellationToken)
					.ConfigureAwait(false);
				syncReports.AddRange(reports);
			}
			var syncEnd = Clock.DateTimeUtcNow();
			await _syncReportService
				.WriteSyncReportAndSaveAsync(syncReports.ToArray(), localTimeEntries.Missing, harvestUsersByServerUserId, syncStart, syncEnd, cancellationToken)
				.ConfigureAwait(false);
		}
		finally
		{
			// Logged on every exit, including early returns and exceptions.
			_logger.LogInformation("Harvest sync ended");
		}
	}

	/// <summary>
	/// The name ends in Async but the method is synchronous. It reads each user's scoped settings
	/// and keys the result by server user id.
	/// </summary>
	private Dictionary<int, HarvestReportUser> GetHarvestUsersByServerIdAsync(ServerUser[] users)
	{
		var harvestReportUserMapping = new Dictionary<int, HarvestReportUser>();
		foreach (var serverUser in users)
		{
			var harvestUser = _appSettings
				.GetSnapshot(SettingsScopes.User(serverUser.UserId))
				.GetHarvestUser();
			if (harvestUser?.Email != null)
			{
				// Add throws if the same user id appears twice in the input.
				harvestReportUserMapping.Add(serverUser.UserId, new HarvestReportUser(harvestUser.Email, harvestUser.Id));
			}
		}

		return harvestReportUserMapping;
	}
}
