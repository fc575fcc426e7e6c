/*
 * Pushes locally recorded time, built from per-day tag summaries, into ConnectWise time entries
 * for users who have a ConnectWise member identifier configured. SyncActivitiesToConnectWise runs
 * every sync behind one async lock and bumps a per-user counter after each run. A caller that
 * waited while a run covered its user therefore returns without repeating that run. With a current
 * user only that user is synced; without one, all users are synced, each in its own user context
 * scope when multitenancy is enabled. Each run reads ConnectWise entries and the store of ids this
 * sync wrote, records written-but-unrecorded entries, compares the recorded entries with local
 * time, applies the updates group by group and saves a sync report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connectwise.Client;
using Connectwise.Model;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync;

public class SyncService
{
    /// <summary>
    /// Caps how far back a run reaches: the window never starts earlier than this many days before
    /// today, whatever the configured start date.
    /// </summary>
    public static readonly int MaxSyncDays = 31;
    
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<SyncService> _logger;
    private readonly TagDaySummaryReader _daySummaryReader;
    private readonly IDataProvider _dataProvider;
    private readonly IUserAccessor _userAccessor;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IE _ie;
    private readonly ConnectWiseUpdater _connectWiseUpdater;
    private readonly ConnectWiseSyncedTimeEntriesProvider _syncedTimeEntriesProvider;
    private readonly SyncReportService _syncReportService;

    /// <summary>
    /// Per server user id, a count of completed syncs that covered that user.
    /// SyncActivitiesToConnectWise compares it before and after taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _lastUpdateByUserId = new();

    /// <summary>
    /// Serializes every sync run on this instance, so two runs never read and update the same
    /// ConnectWise entries at once.
    /// </summary>
    private readonly AsyncLock _synchronizationLock = new();

    public SyncService(
        IUserDatabase userDatabase,
        GlobalAppSettings appSettings,
        ILogger<SyncService> logger,
        TagDaySummaryReader daySummaryReader,
        IDataProvider dataProvider,
        IUserAccessor userAccessor,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        IE ie,
        ConnectWiseUpdater connectWiseUpdater,
        ConnectWiseSyncedTimeEntriesProvider syncedTimeEntriesProvider,
        SyncReportService syncReportService)
    {
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _logger = logger;
        _daySummaryReader = daySummaryReader;
        _dataProvider = dataProvider;
        _userAccessor = userAccessor;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _ie = ie;
        _connectWiseUpdater = connectWiseUpdater;
        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
        _syncReportService = syncReportService;
    }

    public async Task SyncActivitiesToConnectWise(CancellationToken cancellationToken = default)
    {
        // Read outside the lock. A user never synced yet reads as 0.
        var lastUserUpdateBeforeLock = _userAccessor.HasValue
            ? _lastUpdateByUserId.GetValueOrDefault(_userAccessor.User.UserId, 0)
            : 0;
        using (await _synchronizationLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // A changed count means a run finished for this user while this call was waiting, so
            // it returns. For a first-time user, any entry appearing differs from the 0 read
            // earlier. Without a current user nothing is skipped.
            if (_userAccessor.HasValue &&
                _lastUpdateByUserId.TryGetValue(_userAccessor.User.UserId, out var lastUserUpdate) &&
                lastUserUpdate != lastUserUpdateBeforeLock)
            {
                return;
            }

            await DoSyncActivitiesToConnectWise(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DoSyncActivitiesToConnectWise(CancellationToken cancellationToken = default)
    {
        var users = _userAccessor.HasValue
            ? [_userAccessor.User]
            : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);


        // With multitenancy, each user's settings and data are read inside that user's own context
        // scope, so users are synced one by one rather than as a single batch.
        if (!_userAccessor.HasValue && _multitenancySettings.Enabled)
        {
            foreach (var user in users)
            {
                var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                using (_userContextScopeFactory.Create(userContext))
                {
                    await DoSyncActivitiesToConnectWiseForTenant([user], cancellationToken)
                        .ConfigureAwait(false);
                }

                // Counted only after that user's sync returns. An exception stops the loop, and
                // neither that user nor the later users are counted.
                _lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
            }
        }
        else
        {
            await DoSyncActivitiesToConnectWiseForTenant(users, cancellationToken).ConfigureAwait(false);

            // Counters rise only after the whole batch completes. If it throws, none of the users
            // are marked as synced.
            foreach (var u in users)
            {
                _lastUpdateByUserId.AddOrUpdate(u.UserId, 1, (_, oldValue) => oldValue + 1);
            }
        }
    }

    private async Task DoSyncActivitiesToConnectWiseForTenant(
        ServerUser[] users,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = _appSettings.GetSnapshot();

            var configuration = snapshot.GetConnectWiseSettings();
            // A missing settings block counts as disabled, because null is not true.
            if (configuration?.SyncToConnectWise != true)
                return;

            _logger.LogInformation("ConnectWise sync started");
            var syncStart = Clock.DateTimeUtcNow();

            // Despite its name this call is synchronous. Users without a ConnectWise identifier
            // are absent from the map, so they take no part in the run.
            var connectWiseUsersByServerUserId = GetConnectWiseUsersByServerIdAsync(users);
            if (connectWiseUsersByServerUserId.Count == 0)
            {
                _logger.LogInformation("No ConnectWise users configured");
                return;
            }

            var syncFromSetting = snapshot.GetConnectWiseSyncStartDate();
            var today = Clock.Today();
            var minSyncDay = today.AddDays(-MaxSyncDays);
            // Clamp example: with the setting 40 days back, fromDate is 31 days back. With the
            // setting 10 days back, it stays 10 days back. With no setting, it is 31 days back.
            var fromDate = syncFromSetting == null || syncFromSetting.Value < minSyncDay
                ? minSyncDay
                : syncFromSetting.Value;

            _logger.LogInformation($"ConnectWise sync: Syncing from {fromDate}");
            // The summary query's end is one day after today, while the ConnectWise fetch below is
            // given today as its end.
            var tagDaySummaryQuery = new TagDaySummaryQuery(
                connectWiseUsersByServerUserId.Keys.ToArray(),
                fromDate,
                today.AddDays(1));

            var daySummaries = await _daySummaryReader
                .GetAsync(tagDaySummaryQuery, connectWiseUsersByServerUserId.ToDictionary(
                    k => k.Key,
                    v => v.Value), cancellationToken).ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            _logger.LogDebug("All day summaries " + daySummaries.ToJson());
            _logger.LogInformation($"ConnectWise sync, syncing {daySummaries.Length} days summaries");

            var apiConfiguration = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(
                snapshot,
                _ie);
            var connectWiseTimeEntries = await _dataProvider.GetTimeEntriesForRange(
                apiConfiguration,
                fromDate,
                today,
                cancellationToken).ConfigureAwait(false);

            var cyveTorTimeEntriesIds = await _syncedTimeEntriesProvider
                .GetSyncedTimeEntryIdsAsync(fromDate, today, cancellationToken).ConfigureAwait(false);

            // Entries carrying this note suffix but missing from the synced-id store were written
            // to ConnectWise without being recorded. They are recorded first, then each flagged
            // entry is updated through UpdateTimeEntryWithCyveTorTagAsync.
            var notFullySynced = connectWiseTimeEntries.Where(x => x.Notes?.EndsWith(" [CyveTor]") == true)
                .ToArray();
            if (notFullySynced.Length > 0)
            {
                // Only ids not yet in the store are saved, each with the date of its TimeStart.
                // Entries already stored still get the tag update below.
                var notSavedIds = notFullySynced.Where(x => !cyveTorTimeEntriesIds.Contains(x.Id))
                    .Select(x => new ConnectWiseTimeEntrySave(x.TimeStart.ToDateOnly(), x.Id))
                    .ToArray();
                await _syncedTimeEntriesProvider.UpdateConnectWiseSyncedTimeEntriesAsync(notSavedIds, null, cancellationToken).ConfigureAwait(false);
                foreach (var timeEntry in notFullySynced)
                {
                    await _connectWiseUpdater.UpdateTimeEntryWithCyveTorTagAsync(timeEntry, cancellationToken).ConfigureAwait(false);
                }

                // Adds the freshly saved ids to the in-memory set, so the filter below treats them
                // as synced without reading the store again.
                cyveTorTimeEntriesIds.UnionWith(notSavedIds.Select(x => x.TimeEntryId));
            }

            // Only entries recorded as synced (those just recorded above included), of the members
            // being synced, are compared with local time. Other ConnectWise entries are never touched.
            var timeEntriesFromCyveTor = connectWiseTimeEntries
                .Where(t => cyveTorTimeEntriesIds.Contains(t.Id) && connectWiseUsersByServerUserId.ContainsValue(t.Member.Identifier))
                .ToArray();

            var localTimeEntries = LocalTimeEntryFactory.CreateLocalTimeEntries(daySummaries);
            _logger.LogDebug("ConnectWise sync: All local time entries " + localTimeEntries.ToJson());
            _logger.LogInformation("ConnectWise sync: Local time entries - entries: "
                                   + localTimeEntries.Entries.Length + ","
                                   + " missing " + localTimeEntries.Missing.Length);

            // Each update is keyed by the existing entry when there is one, otherwise by the new
            // entry. Grouping uses its TimeStart value as is, together with the member identifier.
            var updatesByMemberIdentifier = UpdateFactory.CreateUpdates(
                    localTimeEntries.Entries,
                    timeEntriesFromCyveTor)
                .GroupBy(x => new {
                    MonthAndYear = x.Before?.TimeStart ?? x.After.TimeStart,
                    Identifier = x.Before?.Member.Identifier ?? x.After.Member.Identifier});

            var syncReports = new List<ConnectWiseUpdateReport>();
            // Groups are applied one after another, each as a single UpdateAsync call. The results
            // from all groups are collected for one report.
            foreach (var group in updatesByMemberIdentifier)
            {
                var updatesResults = await _connectWiseUpdater
                    .UpdateAsync(group.ToArray(), cancellationToken).ToArrayAsync(cancellationToken)
                    .ConfigureAwait(false);

                syncReports.AddRange(updatesResults);
            }

            var syncEnd = Clock.DateTimeUtcNow();
            // The report also gets the local entries that could not be turned into time entries,
            // plus the user map and the run's start and end times.
            await _syncReportService.WriteSyncReportAndSaveAsync(syncReports.ToArray(), localTimeEntries.Missing, connectWiseUsersByServerUserId, syncStart, syncEnd, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Logged on every exit, including the early returns and exceptions. Exceptions still
            // propagate to the caller.
            _logger.LogInformation("ConnectWise sync ended");
        }
    }

    /// <summary>
    /// Builds the map of server user id to ConnectWise member identifier from each user's own
    /// settings scope. A repeated user id in the input would make Add throw.
    /// </summary>
    private Dictionary<int, string> GetConnectWiseUsersByServerIdAsync(ServerUser[] users)
    {
        var connectWiseUsersByServerUserId = new Dictionary<int, string>();

        foreach (var user in users)
        {
            var userSnapshot = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));
            var connectWiseUser = userSnapshot.GetConnectWiseUser();
            if (connectWiseUser?.Identifier != null)
            {
                connectWiseUsersByServerUserId.Add(user.UserId, connectWiseUser.Identifier);
            }
        }

        return connectWiseUsersByServerUserId;
    }
}
