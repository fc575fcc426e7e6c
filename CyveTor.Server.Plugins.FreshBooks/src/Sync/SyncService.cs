/*
 * Pushes per-user tag day summaries from CyveTor into FreshBooks as time entries, one locked run
 * at a time. SyncActivitiesToFreshBooks takes a shared async lock and may skip a run for the
 * current user if another run for that user finished while it waited. DoSyncActivitiesToFreshBooks
 * picks the users and, when multitenancy is on and no user is current, runs each user inside its
 * own user context scope. DoSyncActivitiesToFreshBooksForTenant then reads day summaries,
 * FreshBooks projects and existing time entries for a window of at most MaxSyncDays. It builds
 * local entries, computes updates against the entries this sync owns, applies them and writes a
 * sync report.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Security;
using CyveTor.Server.Plugins.FreshBooks.DataAccess;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.Reporting;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using CyveTor.Server.Plugins.FreshBooks.Sync.LocalTime;
using CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.FreshBooks.Sync.Update;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Sync;

public class SyncService
{
    /// <summary>
    /// Upper bound, in days before today, on how far back a run reads. A configured start date
    /// older than this, or no start date at all, is replaced by today minus this many days.
    /// </summary>
    public static readonly int MaxSyncDays = 31;

    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<SyncService> _logger;

    private readonly TagDaySummaryReader _daySummaryReader;

    private readonly DataProvider _dataProvider;
    private readonly FreshBooksUpdater _freshBooksUpdater;

    private readonly IUserAccessor _userAccessor;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    /// <summary>
    /// Counts completed runs per server user id, and a user with no entry has had none in this
    /// process. It is read both outside and inside the lock to detect a run that finished while a
    /// caller waited.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _lastUpdateByUserId = new();
    /// <summary>
    /// Serializes all runs on this instance, whether for one user or for all users, so only one
    /// sync at a time reads and writes FreshBooks through it.
    /// </summary>
    private readonly AsyncLock _synchronizationLock = new();

    private readonly FreshBooksSyncedTimeEntriesProvider _syncedTimeEntriesProvider;
    private readonly SyncReportService _syncReportService;

    public SyncService(IUserDatabase userDatabase, GlobalAppSettings appSettings, ILogger<SyncService> logger,
        TagDaySummaryReader daySummaryReader, DataProvider dataProvider, FreshBooksUpdater freshBooksUpdater,
        IUserAccessor userAccessor, UserContextFactory userContextFactory, IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings,
        FreshBooksSyncedTimeEntriesProvider syncedTimeEntriesProvider, SyncReportService syncReportService)
    {
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _logger = logger;

        _daySummaryReader = daySummaryReader;
        _dataProvider = dataProvider;
        _freshBooksUpdater = freshBooksUpdater;

        _userAccessor = userAccessor;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;

        _syncedTimeEntriesProvider = syncedTimeEntriesProvider;
        _syncReportService = syncReportService;
    }
    
    public async Task SyncActivitiesToFreshBooks(CancellationToken cancellationToken = default)
    {
        // Counter snapshot taken before waiting. It is 0 both when no user is current and when the
        // user has no entry yet.
        var lastUserUpdateBeforeLock = _userAccessor.HasValue ? _lastUpdateByUserId.GetValueOrDefault(_userAccessor.User.UserId) : 0;
        using (await _synchronizationLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Example: a caller reads 2 and waits while another run for the same user completes
            // and bumps the counter to 3. It then sees 3 != 2 and returns, because that user's
            // data was just pushed. A first-ever caller reads 0 and skips if a concurrent run set
            // the entry to 1. With no current user there is no check, and a full run always
            // follows.
            if (_userAccessor.HasValue && _lastUpdateByUserId.TryGetValue(_userAccessor.User.UserId, out var lastUserUpdateInsideLock))
            {
                if (lastUserUpdateInsideLock != lastUserUpdateBeforeLock)
                {
                    return;
                }
            }
            await DoSyncActivitiesToFreshBooks(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DoSyncActivitiesToFreshBooks(CancellationToken cancellationToken = default)
    {
        ServerUser[] users;
        if (_userAccessor.HasValue)
        {
            // With a current user only that user is synced, even when multitenancy is on.
            users = [_userAccessor.User];
        }
        else
        {
            users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        }

        // Multitenancy with no current user: each user gets its own user context scope, so reads
        // inside the tenant sync resolve for that user. Users are processed in order. An exception
        // from one user stops the loop and leaves the counters of that user and all later users
        // unchanged.
        if (!_userAccessor.HasValue && _multitenancySettings.Enabled)
        {
            foreach (var user in users)
            {
                var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                using (_userContextScopeFactory.Create(userContext))
                {
                    await DoSyncActivitiesToFreshBooksForTenant([user], cancellationToken).ConfigureAwait(false);
                }
                // The counter is bumped only after the sync for this user returns, and that
                // includes runs that returned early because sync is off or the user has no
                // FreshBooks user.
                _lastUpdateByUserId.AddOrUpdate(user.UserId, _ => 1, (_, oldValue) => oldValue + 1);
            }
        }
        else
        {
            // A single pass covers all selected users in the current context, and every user's
            // counter is bumped afterwards.
            await DoSyncActivitiesToFreshBooksForTenant(users, cancellationToken).ConfigureAwait(false);
            foreach (var user in users)
            {
                _lastUpdateByUserId.AddOrUpdate(user.UserId, _ => 1, (_, oldValue) => oldValue + 1);
            }
        }
    }

    private async Task DoSyncActivitiesToFreshBooksForTenant(ServerUser[] users, CancellationToken cancellationToken)
    {
        try
        {
            var settings = _appSettings.GetSnapshot();
            // Sync is opt-in, and missing FreshBooks settings count as off. The finally block
            // still logs the end on this and the other early returns.
            if (settings.GetFreshBooksSettings()?.SyncToFreshBooks != true)
            {
                return;
            }

            _logger.LogInformation("FreshBooks sync started");
            var startedAt = Clock.DateTimeUtcNow();

            // Only users whose per-user settings carry a FreshBooks user with an email take part.
            // Their server ids also drive the summary query.
            var freshBooksUsersByServerUserId = GetFreshBooksUsersByServerIdAsync(users);
            if (freshBooksUsersByServerUserId.Count == 0)
            {
                _logger.LogInformation("No FreshBooks users configured");
                return;
            }

            var startDate = settings.GetFreshBooksSyncStartDate();
            var today = Clock.Today();
            var maxDateToSyncFrom = today.AddDays(-MaxSyncDays);
            // Example: with MaxSyncDays at 31, a start date 10 days ago is used as is. A start
            // date 45 days ago, or none at all, gives today minus 31 days.
            var syncFrom = startDate == null || startDate < maxDateToSyncFrom ? maxDateToSyncFrom : startDate.Value;
            _logger.LogInformation($"FreshBooks sync: Syncing from {syncFrom}");
            
            // Summaries are queried up to one day after today, while FreshBooks entries below are
            // read from syncFrom to today.
            var tagDaySummaryQuery =
                new TagDaySummaryQuery([.. freshBooksUsersByServerUserId.Keys], syncFrom, today.AddDays(1));
            var daySummaries = await _daySummaryReader
                .GetAsync(tagDaySummaryQuery, 
                    freshBooksUsersByServerUserId.ToDictionary(k => k.Key, v => v.Value.UserId), cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            
            _logger.LogDebug($"All day summaries {daySummaries.ToJson()}");
            
            _logger.LogInformation($"FreshBooks sync, syncing {daySummaries.Length} days summaries");
            // Each project is keyed once with a null service id and once per service, so local
            // entries can resolve either a bare project or a project-service pair. TryAdd keeps
            // the first value if a key repeats.
            var projectAndServicesById = new Dictionary<ProjectServiceIdsKey, ProjectAndService>();
            await foreach (var freshBooksProject in _dataProvider.GetProjectsAsync(cancellationToken))
            {
                projectAndServicesById.TryAdd(new ProjectServiceIdsKey(freshBooksProject.Id, null), new ProjectAndService(freshBooksProject, null));
                foreach (var service in freshBooksProject.Services)
                {
                    projectAndServicesById.TryAdd(new ProjectServiceIdsKey(freshBooksProject.Id, service.Id), new ProjectAndService(freshBooksProject, service));
                }
            }

            var freshBooksTimeEntries =
                await _dataProvider.GetTimeEntriesForRangeAsync(syncFrom, today, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            var cyveTorTimeEntriesIds = await _syncedTimeEntriesProvider.GetSyncedTimeEntryIdsAsync(syncFrom, today, cancellationToken).ConfigureAwait(false);
            // Only FreshBooks entries whose ids were stored as synced are passed on as remote
            // state. Other entries in the range never reach UpdateFactory.
            var remoteTimeEntries = freshBooksTimeEntries.Where(t => cyveTorTimeEntriesIds.Contains(t.Id.Value)).ToArray();
            // Entries whose note ends with " [CyveTor]" count as made by this sync even when no
            // synced id was stored for them. They are recorded as synced and adopted before
            // updates are computed, so they are updated rather than created a second time.
            var cyveTorTagEntries = freshBooksTimeEntries.Where(x => x.Note?.EndsWith(" [CyveTor]") ?? false).ToArray();
            if (cyveTorTagEntries.Length > 0)
            {
                // Only tagged entries not yet stored are saved, each dated by its start time. The
                // per-entry update below still runs for every tagged entry, stored or not.
                var cyveTorTagTimeEntryIds = cyveTorTagEntries
                    .Where(x => !cyveTorTimeEntriesIds.Contains(x.Id.Value))
                    .Select(x => new FreshBooksTimeEntrySave(x.StartedAt.ToDateOnly(), x.Id.Value))
                    .ToArray();
                await _syncedTimeEntriesProvider.UpdateFreshBooksSyncedTimeEntriesAsync(adds: cyveTorTagTimeEntryIds, null, cancellationToken).ConfigureAwait(false);
                foreach (var timeEntry in cyveTorTagEntries)
                {
                    await _freshBooksUpdater.UpdateTimeEntryWithCyveTorTagAsync(timeEntry, cancellationToken).ConfigureAwait(false);
                }
                // The adopted ids are added to the set and remoteTimeEntries is built again from
                // it, with the notes as rewritten above, so they are in remoteTimeEntries for this run.
                cyveTorTimeEntriesIds.UnionWith(cyveTorTagTimeEntryIds.Select(x => x.TimeEntryId));
                remoteTimeEntries = freshBooksTimeEntries.Where(t => cyveTorTimeEntriesIds.Contains(t.Id.Value))
                    .Select(t => t with { Note = t.Note.RemoveEnd(" [CyveTor]") }).ToArray();
            }
            var localTimeEntries = LocalTimeEntryFactory
                .CreateLocalTimeEntries(daySummaries, projectAndServicesById);

            _logger.LogDebug($"FreshBooks sync: All local time entries {localTimeEntries.ToJson()}");

            _logger.LogInformation($"FreshBooks sync: Local time entries - entries: {localTimeEntries.Entries.Length}," +
                $" missing {localTimeEntries.Missing.Length}");

            var updatesGroups = UpdateFactory
                .CreateUpdates(localTimeEntries.Entries, remoteTimeEntries).GroupBy(x => ((x.Before?.StartedAt ?? x.After.StartedAt).ToDateOnly(), x.Before?.IdentityId ?? x.After.IdentityId));
            var updates = new List<FreshBooksUpdateReport>();
            foreach (var updatesGroup in updatesGroups)
            {
                var updatedGroups = await _freshBooksUpdater.UpdateAsync(updatesGroup.ToArray(), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                updates.AddRange(updatedGroups);
            }

            var completedAt = Clock.DateTimeUtcNow();
            // The report gets every applied update, the Missing list from the local entry factory,
            // the project map and the users. It is not written when an earlier step returns or
            // throws.
            await _syncReportService.WriteSyncReportAndSaveAsync(updates.ToArray(), localTimeEntries.Missing, projectAndServicesById, freshBooksUsersByServerUserId, startedAt, completedAt, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _logger.LogInformation("FreshBooks sync ended");
        }
    }

    private Dictionary<int, FreshBooksReportUser> GetFreshBooksUsersByServerIdAsync(ServerUser[] users)
    {
        var result = new Dictionary<int, FreshBooksReportUser>();
        foreach (var user in users)
        {
            // Settings are read in each user's own scope, so FreshBooks identities are per server
            // user. Dictionary.Add throws if the users array repeats a user id.
            var settings = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));
            var freshBooksUserId = settings.GetFreshBooksUser();
            if (freshBooksUserId?.Email != null)
            {
                result.Add(user.UserId, new FreshBooksReportUser(freshBooksUserId.Email, freshBooksUserId.Id));
            }
        }

        return result;
    }
}
