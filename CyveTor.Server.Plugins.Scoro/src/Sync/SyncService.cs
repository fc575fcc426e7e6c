/*
 * Copies summarised day and task time for each configured user into Scoro time entries, within a
 * window of at most MaxSyncDays days ending today. SyncActivitiesToScoro takes a per-instance
 * async lock, then hands over to DoSyncActivitiesToScoro, which picks the users: the current user,
 * or all users, each in its own tenant scope when multitenancy is on. The per-tenant method does
 * the work. It maps server users to Scoro users, loads their Scoro entries, and records and retags
 * any left half-recorded. It then builds local entries from day summaries and tasks, applies the
 * differences grouped by date and user, and writes a report. _lastUpdateByUserId counts completed
 * syncs per user so that a caller who waited on the lock can skip a repeat.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Reporting;
using CyveTor.Server.Plugins.Scoro.Settings;
using CyveTor.Server.Plugins.Scoro.Sync.LocalTime;
using CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Scoro.Sync.Update;
using Microsoft.Extensions.Logging;
// ReSharper disable ForCanBeConvertedToForeach

namespace CyveTor.Server.Plugins.Scoro.Sync;

/// <summary>
/// Copies summarised CyveTor day and task time into Scoro time entries, one tenant and one
/// user-day group at a time. Only one sync runs at once per instance, guarded by an async lock.
/// </summary>
public class SyncService
{
    /// <summary>
    /// Bounds how far back a sync reaches: the start date is never earlier than today minus this
    /// many days, whatever the settings say.
    /// </summary>
    public static readonly int MaxSyncDays = 31;
    
    private readonly DataProvider _dataProvider;
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;
    private readonly TagDaySummaryReader _daySummaryReader;
    private readonly ScoroUpdater _scoroUpdater;
    private readonly SyncReportService _syncReportService;
    private readonly ILogger<SyncService> _logger;
    private readonly IUserAccessor _userAccessor;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ScoroSyncedTimeEntriesProvider _scoroSyncedTimeEntriesProvider;
    /// <summary>
    /// Per server user id, the number of syncs completed for that user; only ever incremented, and
    /// compared before and after waiting on the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _lastUpdateByUserId = new ConcurrentDictionary<int, int>();
    private readonly AsyncLock _synchronizationLock = new();
    
    public SyncService(
        DataProvider dataProvider,
        IUserDatabase userDatabase,
        GlobalAppSettings appSettings,
        IE ie,
        TagDaySummaryReader daySummaryReader,
        ScoroUpdater scoroUpdater,
        SyncReportService syncReportService,
        ILogger<SyncService> logger,
        IUserAccessor userAccessor,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        ScoroSyncedTimeEntriesProvider scoroSyncedTimeEntriesProvider)
    {
        _dataProvider = dataProvider;
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _ie = ie;
        _daySummaryReader = daySummaryReader;
        _scoroUpdater = scoroUpdater;
        _syncReportService = syncReportService;
        _logger = logger;
        _userAccessor = userAccessor;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _scoroSyncedTimeEntriesProvider = scoroSyncedTimeEntriesProvider;
    }

    public async Task SyncActivitiesToScoro(CancellationToken cancellationToken = default)
    {
        // Read before waiting so a sync finished by another caller during the wait shows up as a
        // changed count; 0 stands for no entry and for calls without a current user.
        var lastUserUpdateBeforeLock = _userAccessor.HasValue
            ? _lastUpdateByUserId.GetValueOrDefault(_userAccessor.User.UserId)
            : 0;
        using (await _synchronizationLock.LockAsync(cancellationToken))
        {
            // With a current user, a count of 2 before and 3 after, or none before and 1 after,
            // means the user was just synced, so the call returns. Without a current user it
            // always syncs.
            if (
                _userAccessor.HasValue &&
                _lastUpdateByUserId.TryGetValue(_userAccessor.User.UserId, out var i) &&
                i != lastUserUpdateBeforeLock)
            {
                // Sync happened while waiting, no need to sync again
                return;
            }

            await DoSyncActivitiesToScoro(cancellationToken);
        }
    }

    private async Task DoSyncActivitiesToScoro(CancellationToken cancellationToken = default)
    {
        var users = _userAccessor.HasValue
            ? [_userAccessor.User]
            : await _userDatabase.GetAllUsersAsync(cancellationToken);

        // Background run with tenants: each user gets a context and scope created from that user,
        // disposed at the end of its loop pass. A failure ends the loop, and later users are
        // neither synced nor counted.
        if (!_userAccessor.HasValue && _multitenancySettings.Enabled)
        {
            // Called in background by service that should run for each tenant.
            // We have to create a tenant context in order to get proper, tenant instance of things like db provider, appsettings etc...
            foreach (var user in users)
            {
                var userContext = await _userContextFactory.CreateAsync(user, cancellationToken);
                using var _ = _userContextScopeFactory.Create(userContext);
                await DoSyncActivitiesToScoroForTenant([user], cancellationToken);
                
                // Adds the key with 1 or raises the existing count by 1, atomically per key.
                _lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
            }
        }
        else
        {
            // Called manually by user. Expected behavior is to sync just one user.
            // Or multitenancy is disabled and only child instance of CreateAsync is used
            await DoSyncActivitiesToScoroForTenant(users, cancellationToken);
            
            // Counts every user passed in, including those returned early for disabled sync or
            // missing Scoro credentials, since those returns throw nothing.
            foreach (var user in users)
            {
                _lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
            }
        }        
    }

    private async Task DoSyncActivitiesToScoroForTenant(ServerUser[] users, CancellationToken cancellationToken)
    {
        // The finally only logs, so "ended" is written even when the method returns before
        // "started" or throws.
        try
        {
            var appSettingsSnapshot = _appSettings.GetSnapshot();
            // A missing Scoro settings object and a false flag both stop here.
            if (appSettingsSnapshot.GetScoroSettings()?.SyncToScoro != true)
            {
                return;
            }

            _logger.LogInformation("Scoro sync started");

            // Only users whose Scoro data has a token are mapped; with none there is nothing to
            // fetch or report.
            var scoroUsersByServerUserId = GetScoroUserByServerIdAsync(users);
            if (scoroUsersByServerUserId.Count == 0)
            {
                _logger.LogInformation("No Scoro users configured");
                return;
            }
            // We store the start time of the sync so we can include it in the sync report
            var syncStart = Clock.DateTimeUtcNow();

            var lastSyncDateForAll = appSettingsSnapshot.GetScoroSyncStartDate();
            var today = Clock.Today();
            var minimumSyncDate = today.AddDays(-MaxSyncDays);
            // Takes the later of the configured start and today minus 31 days. A start 5 days back
            // is kept; one 40 days back or none becomes 31 days back.
            var fromDate = lastSyncDateForAll == null || lastSyncDateForAll < minimumSyncDate
                ? minimumSyncDate
                : lastSyncDateForAll.Value;

            // Distinct keeps the Scoro id list free of repeats when two server users map to the
            // same Scoro user.
            ScoroTimeEntry[] scoroTimeEntries = await _dataProvider.GetNonZeroDurationTimeEntriesAsync(
                    fromDate.ToDateTime(),
                    today.ToDateTime(),
                    scoroUsersByServerUserId.Values.Select(x => x.UserId).Distinct().ToArray(),
                    cancellationToken)
                .ConfigureAwait(false);

            // Ids already recorded as created by this sync in the window; the set is extended
            // below and then decides which Scoro entries may be changed.
            var cyveTorTimeEntriesIds = await _scoroSyncedTimeEntriesProvider
                .GetSyncedTimeEntryIdsAsync(fromDate, today, cancellationToken);

            // Entries whose description ends with "[CyveTor]" were created by this plugin but
            // not yet fully recorded. They are saved to the local store here and then retagged.
            var notFullySynced = scoroTimeEntries
                .Where(x => x.Description?.EndsWith("[CyveTor]") ?? false)
                .ToArray();

            if (notFullySynced.Length != 0)
            {
                // Only tagged entries not yet in the store are saved, each under the date of its
                // start time; every tagged entry is then retagged.
                var notSavedIds = notFullySynced
                    .Where(x => !cyveTorTimeEntriesIds.Contains(x.TimeEntryId))
                    .Select(x => new ScoroTimeEntrySave(x.StartDateTime.ToDateOnly(), x.TimeEntryId))
                    .ToArray();
                
                await _scoroSyncedTimeEntriesProvider
                    .UpdateScoroSyncedTimeEntriesAsync(notSavedIds, null, cancellationToken);
                
                foreach (var timeEntry in notFullySynced) 
                {
                    await _scoroUpdater.UpdateTimeEntryWithCyveTorTagAsync(timeEntry, cancellationToken);
                }
                // Without this union the entries just recorded would fall out of
                // timeEntriesFromCyveTor and be left out of the update diff.
                cyveTorTimeEntriesIds.UnionWith(notSavedIds.Select(x => x.TimeEntryId));
            }

            _logger.LogInformation($"Scoro sync: Syncing from {fromDate}");

            // The summary range runs to one day past today, while the Scoro fetch above ends at
            // today.
            var query = new TagDaySummaryQuery(scoroUsersByServerUserId.Keys.ToArray(), fromDate, today.AddDays(1));
            var daySummaries =
                await _daySummaryReader.GetAsync(query, scoroUsersByServerUserId.ToDictionary(k => k.Key, v => v.Value.UserId), cancellationToken)
                    .ToArrayAsync(cancellationToken);

            // Scoro entries not recorded as created by this sync are never passed to the updater,
            // so they are left unchanged.
            var timeEntriesFromCyveTor = scoroTimeEntries
                .Where(t => cyveTorTimeEntriesIds.Contains(t.TimeEntryId))
                .ToArray();

            _logger.LogDebug("All day summaries " + daySummaries.ToJson());

            _logger.LogInformation($"Scoro sync, syncing {daySummaries.Length} days summaries");

            // Add tasks for already synced days
            int[] taskIdsOfTimeEntriesFromCyveTor = timeEntriesFromCyveTor
                .GroupBy(t => t.EventId)
                .Select(e => e.Key)
                .Concat(daySummaries
                    .Where(x => x.ScoroTaskId.HasValue)
                    .Select(x => x.ScoroTaskId!.Value))
                .Distinct()
                .ToArray();

            // Asks for the tasks of existing synced entries plus the tasks named in summaries, so
            // an entry whose task no longer has summary time can still be resolved.
            ScoroTask[] scoroTasks = await _dataProvider
                .GetAllNeededTasksAsync(taskIdsOfTimeEntriesFromCyveTor, null, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation($"Scoro sync, found {scoroTasks.Length} scoro tasks");
            _logger.LogDebug("Scoro sync: All tasks found " + scoroTasks.ToJson());

            // Summaries that end up in Missing are not synced; they are only passed to the report.
            LocalTimeEntries localTimeEntries = LocalTimeEntryFactory.CreateLocalTimeEntries(daySummaries, scoroTasks);
            _logger.LogDebug("Scoro sync: All local time entries " + localTimeEntries.ToJson());

            _logger.LogInformation(
                $"Scoro sync: Local time entries - entries: {localTimeEntries.Entries.Length}," +
                $" missing {localTimeEntries.Missing.Length}");

            // Sync to Scoro.
            // We group updates by Date of CyveTor part and user id because updater does it this way.
            // Updating from CyveTor to Scoro should be done for whole day at once because mapping of one two one is used.
            var updatesByDateAndUser = UpdateFactory.CreateUpdates(localTimeEntries.Entries, timeEntriesFromCyveTor)
                .GroupBy(x => new
                    {
                        Date = (x.Before?.StartDateTime ?? x.After.StartDateTime).ToDateOnly(),
                        UserId = x.Before?.UserId ?? x.After.UserId
                    }
                );
            
            var syncReports = new List<ScoroUpdateReport>();
            // Each group is keyed by the existing entry's start date and user, or the new entry's
            // when Before is null. All its updates go to the updater in one call, and the reports
            // it streams are collected.
            foreach (var timeEntriesToSync in updatesByDateAndUser)
            {
                var syncResult = await _scoroUpdater
                    .UpdateAsync([..timeEntriesToSync], cancellationToken)
                    .ToArrayAsync(cancellationToken)
                    .ConfigureAwait(false);
                
                syncReports.AddRange(syncResult);
            }
            _logger.LogInformation($"Scoro sync, creating {syncReports.Count} sync result reports");
            // Taken after all updates, so the report covers the whole run including the Scoro
            // calls.
            var syncEnd = Clock.DateTimeUtcNow();
            await _syncReportService.WriteSyncReportAndSave(
                    syncReports.ToArray(),
                    localTimeEntries.Missing,
                    scoroTasks,
                    scoroUsersByServerUserId.ToDictionary(x => x.Key, x => x.Value),
                    syncStart,
                    syncEnd,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _logger.LogInformation("Scoro sync ended");
        }
    }

    /// <summary>
    /// Despite the Async suffix, this method runs synchronously. Its keys are CyveTor server user
    /// ids and its values are Scoro users.
    /// </summary>
    private Dictionary<int, ScoroReportUser> GetScoroUserByServerIdAsync(ServerUser[] users)
    {
        // Reads each user's own settings scope; Add throws if the same user id is passed twice.
        var result = new Dictionary<int, ScoroReportUser>();
        foreach (var user in users)
        {
            var appSettings = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));
            var scoroUserSyncSettings = appSettings.GetScoroUserData(_ie);
            if (scoroUserSyncSettings?.UserToken != null)
            {
                result.Add(user.UserId, new ScoroReportUser(scoroUserSyncSettings.Username, scoroUserSyncSettings.UserId));
            }
        }

        return result;
    }
}
