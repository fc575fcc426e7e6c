/*
 * Pushes locally recorded tag day summaries to Jira as worklogs. SyncActivitiesToJira serializes
 * every run behind one async lock and keeps a per-user counter of finished syncs, so a caller can
 * skip its run when another run finished for its user while it waited. Without a current user, all
 * users are synced, each inside its own user context scope when multitenancy is on. Each run reads
 * a date window of summaries and existing worklogs, turns them into local entries, diffs those
 * into updates, applies them and saves a report.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Reporting;
using CyveTor.Server.Plugins.Jira.Settings;
using CyveTor.Server.Plugins.Jira.Sync.LocalTime;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Jira.Sync.Update;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CyveTor.Server.Plugins.Jira.Sync;

public class SyncService
{
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<SyncService> _logger;
    private readonly TagDaySummaryReader _daySummaryReader;
    private readonly DataProvider _dataProvider;
    private readonly JiraUpdater _jiraUpdater;
    private readonly SyncReportService _syncReportService;
    private readonly IE _ie;
    private readonly IUserAccessor _userAccessor;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    /// <summary>
    /// Count of completed syncs per server user id, bumped after each user's sync returns; it is
    /// compared before and after taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _lastUpdateByUserId = new();
    /// <summary>
    /// One lock for the whole service, so at most one sync runs at a time.
    /// </summary>
    private readonly AsyncLock _synchronizationLock = new();

    public SyncService(
        IUserDatabase userDatabase,
        GlobalAppSettings appSettings,
        ILogger<SyncService> logger,
        TagDaySummaryReader daySummaryReader,
        DataProvider dataProvider,
        JiraUpdater jiraUpdater,
        SyncReportService syncReportService,
        IE ie,
        IUserAccessor userAccessor,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings)
    {
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _logger = logger;
        _daySummaryReader = daySummaryReader;
        _dataProvider = dataProvider;
        _jiraUpdater = jiraUpdater;
        _syncReportService = syncReportService;
        _ie = ie;
        _userAccessor = userAccessor;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
    }

    public async Task SyncActivitiesToJira(CancellationToken cancellationToken = default)
    {
        // Read before waiting on the lock; 0 when no sync has been recorded for the user.
        var lastUserUpdateBeforeLock = _userAccessor.HasValue
            ? _lastUpdateByUserId.GetValueOrDefault(_userAccessor.User.UserId)
            : 0;

        using (await _synchronizationLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // If the counter moved while waiting (for example 3 before, 4 now), a run that started
            // after this call began has already synced this user, so this call returns without
            // syncing. A user with no entry yet always proceeds.
            if (_userAccessor.HasValue &&
                _lastUpdateByUserId.TryGetValue(_userAccessor.User.UserId, out var lastUpdateForUser) &&
                lastUpdateForUser != lastUserUpdateBeforeLock)
            {
                return;
            }

            await DoSyncActivitiesToJira(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DoSyncActivitiesToJira(CancellationToken cancellationToken = default)
    {
        // With a current user only that user is synced; otherwise every user in the database.
        var users = _userAccessor.HasValue
            ? new[] { _userAccessor.User }
            : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // Each user is synced alone inside a scope built from their own user context, so the
        // per-tenant work sees that user's context.
        if (!_userAccessor.HasValue && _multitenancySettings.Enabled)
        {
            foreach (var user in users)
            {
                var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                using (_userContextScopeFactory.Create(userContext))
                {
                    await DoSyncActivitiesToJiraForTenant([user], cancellationToken).ConfigureAwait(false);
                }

                // Bumped only after this user's sync returns; an exception stops the loop and
                // leaves the counters of the remaining users untouched.
                _lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
            }
            return;
        }

        await DoSyncActivitiesToJiraForTenant(users, cancellationToken).ConfigureAwait(false);

        // Counters change only after the whole batch sync has returned.
        foreach (var user in users)
        {
            _lastUpdateByUserId.AddOrUpdate(user.UserId, 1, (_, oldValue) => oldValue + 1);
        }
    }

    private async Task DoSyncActivitiesToJiraForTenant(ServerUser[] users, CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = _appSettings.GetSnapshot();
            // A missing Jira settings object or SyncToJira false ends the run here; the finally
            // block still logs the end.
            if (snapshot.GetJiraSettings() is not { SyncToJira: true })
            {
                return;
            }

            _logger.LogInformation("Jira sync started");

            var syncStart = Clock.DateTimeUtcNow();

            // Only users whose settings hold a Jira account id appear in this map.
            var jiraAccountIdsByServerUserId = GetJiraUserByServerIdAsync(users);

            if (jiraAccountIdsByServerUserId.Count == 0)
            {
                _logger.LogInformation("No Jira users configured");
                return;
            }

            var userProvidedSyncStartDate = snapshot.GetJiraSyncStartDate();

            var today = Clock.Today();
            // The window never starts more than 31 days back: a configured start 40 days back is
            // raised to 31 days back, one 10 days back is kept, and no setting means 31 days back.
            var maxDaysBackFromToday = today.AddDays(-31);
            var fromDate = userProvidedSyncStartDate == null ||
                           userProvidedSyncStartDate.Value < maxDaysBackFromToday
                ? maxDaysBackFromToday
                : userProvidedSyncStartDate.Value;

            _logger.LogInformation($"Jira sync: Syncing from {fromDate}");

            // The upper bound passed is the day after today, and the summaries are queried for the
            // mapped server user ids along with each one's Jira account id.
            var daySummaries = await _daySummaryReader
                .GetAsync(new TagDaySummaryQuery(
                        jiraAccountIdsByServerUserId.Keys.ToArray(),
                        fromDate,
                        today.AddDays(1)),
                    jiraAccountIdsByServerUserId.ToDictionary(
                        k => k.Key,
                        v => v.Value.AccountId), cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            _logger.LogDebug("All day summaries " + daySummaries.ToJson(Formatting.None));

            _logger.LogInformation($"Jira sync, syncing {daySummaries.Length} days summaries");

            // Issues that already have worklogs in the window are included, so those worklogs are
            // loaded and compared even when no local summary names the issue.
            var issueKeysWithWorklogs = await _dataProvider.GetIssueKeysWithWorklogsForRangeAsync(fromDate, today, cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            // Union of those keys with the non-null issue keys from the summaries; the set drops
            // duplicates.
            var issueKeys = issueKeysWithWorklogs
                .Concat(daySummaries.Select(x => x.JiraIssueKey).Distinct().Where(x => x != null))
                .ToHashSet();

            // Only logged; the run still continues with an empty key set.
            if (issueKeys.Count == 0)
            {
                _logger.LogInformation("Jira sync, no issues found with worklogs");
            }

            var worklogs = await _dataProvider.GetWorklogsAsync(fromDate, today, issueKeys, cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            var localTimeEntries = LocalTimeEntryFactory.CreateLocalTimeEntries(
                daySummaries,
                issueKeys);

            _logger.LogDebug("Jira sync: All local time entries " +
                localTimeEntries.ToJson(Formatting.None));

            _logger.LogInformation($"Jira sync: Local time entries - entries: {localTimeEntries.Entries.Length}," +
                                   $" missing {localTimeEntries.Missing.Length}");

            // Inverse map from account id to server user id; when two users share one account id,
            // the first user enumerated wins instead of ToDictionary throwing on a duplicate key.
            var userIdByJiraAccountId = jiraAccountIdsByServerUserId
                .GroupBy(entry => entry.Value.AccountId)
                .ToDictionary(group => group.Key, group => group.First().Key);

            // Pairs the local entries with the fetched worklogs to produce the updates that the
            // updater then applies.
            var jiraUpdates = UpdateFactory.CreateUpdates(localTimeEntries.Entries, worklogs);

            var updateReportSummaries = await _jiraUpdater.UpdateAsync(jiraUpdates, userIdByJiraAccountId, cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            // End time is taken after all updates finish and before the report is written.
            var SyncEnd = Clock.DateTimeUtcNow();

            await _syncReportService.WriteSyncReportAndSaveAsync(
                updateReportSummaries,
                localTimeEntries.Missing,
                syncStart,
                SyncEnd,
                jiraAccountIdsByServerUserId,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, which still propagate.
            _logger.LogInformation("Jira sync ended");
        }
    }

    /// <summary>
    /// Runs synchronously and reads each user's own settings scope; users without an account id are
    /// left out, and a repeated user id in the input would make Add throw.
    /// </summary>
    private Dictionary<int, JiraUser> GetJiraUserByServerIdAsync(ServerUser[] users)
    {
        Dictionary<int, JiraUser> jiraAccountIdsByServerUserId = new();

        foreach (var user in users)
        {
            var snapshot = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));
            var jiraUserSettings = snapshot.GetJiraUser(_ie);

            if (jiraUserSettings?.AccountId != null)
            {
                jiraAccountIdsByServerUserId.Add(user.UserId,
                    new JiraUser(jiraUserSettings.DisplayName, jiraUserSettings.EmailAddress,
                        jiraUserSettings.AccountId));
            }
        }

        return jiraAccountIdsByServerUserId;
    }
}
