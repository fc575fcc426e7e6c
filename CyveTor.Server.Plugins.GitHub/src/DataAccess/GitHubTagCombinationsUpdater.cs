/*
 * Builds tag combinations from GitHub issues fetched through DataProvider, writes them to the
 * tag-combination store and then invalidates the matching cache entry. A full refresh fetches
 * every issue of the selected repositories, orders them by id and hashes their JSON into an ETag,
 * saving only when that ETag differs from the stored one. A last-hour refresh merges recent issues
 * into the stored set by issue id and saves whenever at least one issue came back. Both refreshes
 * go through one shared SingleInstanceTask. With multitenancy enabled, the full refresh repeats
 * inside a scope for each user whose settings yield a GitHub admin access token.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.GitHub.DataAccess
{
    public class GitHubTagCombinationsUpdater
    {
        private readonly DataProvider _dataProvider;
        private readonly GlobalAppSettings _appSettings;
        private readonly IE _ie;
        private readonly ITagCombinationStore _tagCombinationStore;
        private readonly TagCombinationsCache _tagCombinationsCache;
        private readonly IUserAccessor _userAccessor;
        private readonly UserContextFactory _userContextFactory;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<GitHubTagCombinationsUpdater> _logger;
        /// <summary>
        /// Shared by UpdateGitHubTasksAsync and UpdateGitHubTasksForLastHourAsync, so the full and
        /// last-hour refreshes pass through the same guard on this instance.
        /// </summary>
        private readonly SingleInstanceTask _updaterSingleInstanceTask;

        public GitHubTagCombinationsUpdater(DataProvider dataProvider
            , GlobalAppSettings appSettings
            , IE ie
            , ITagCombinationStore tagCombinationStore
            , TagCombinationsCache tagCombinationsCache
            , IUserAccessor userAccessor
            , UserContextFactory userContextFactory
            , IUserContextScopeFactory userContextScopeFactory
            , IMultitenancySettings multitenancySettings
            , IUserDatabase userDatabase
            , ILogger<GitHubTagCombinationsUpdater> logger)
        {
            _dataProvider = dataProvider;
            _appSettings = appSettings;
            _ie = ie;
            _tagCombinationStore = tagCombinationStore;
            _tagCombinationsCache = tagCombinationsCache;
            _userAccessor = userAccessor;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _userDatabase = userDatabase;
            _logger = logger;
            _updaterSingleInstanceTask = new SingleInstanceTask();
        }

        /// <summary>
        /// Returns whatever ExecuteIfNotRunningAsync yields, with false as its fallback argument.
        /// </summary>
        public async Task<bool> UpdateGitHubTasksAsync(CancellationToken cancellationToken = default)
        {
            return await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateGitHubTasksAsync(cancellationToken), false);
        }

        /// <summary>
        /// Passing a null old ETag means the ETag comparison never matches, so the current issues
        /// are always saved. This call does not go through the single-instance guard.
        /// </summary>
        public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
        {
            var tagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
            if (tagCombinations != null)
            {
                await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateGitHubTasksForLastHourAsync(CancellationToken cancellationToken = default)
        {
            await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateGitHubTasksForLastHourAsync(cancellationToken), true);
        }

        /// <summary>
        /// Rebuilds a dictionary keyed by issue id from the ids stored in each combination's
        /// CustomData, so an updated issue replaces its old entry instead of being added twice.
        /// ToDictionary requires each stored id to be unique.
        /// </summary>
        private async Task DoUpdateGitHubTasksForLastHourAsync(CancellationToken cancellationToken = default)
        {
            var storedTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
            var tagCombinationsByIssueId = storedTagCombinations != null
                ? storedTagCombinations.TagCombinations.ToDictionary(x => JsonSerializer.Deserialize<GithubTagCombinationCustomData>(x.CustomData!)!.Id)
                : new Dictionary<long, StoredTagCombination>();

            var anyNewData = false;

            await foreach (var issue in GetNewDistinctIssuesAsync(_dataProvider.GetIssueForSelectedRepositoriesForAllForLastHourAsync, CancellationToken.None))
            {
                // The indexer assignment overwrites an existing entry for the same id or adds a
                // new one.
                tagCombinationsByIssueId[issue.Id] = new StoredTagCombination(CreateTagListFromIssue(issue).ToList(),
                    null,
                    new GithubTagCombinationCustomData(issue.Id, issue.Assignees.Select(x => x.Id).ToArray()).ToJson());

                anyNewData = true;
            }

            if (anyNewData)
            {
                // Ordering by issue id matches the order of the full refresh, so identical data
                // produces the same ETag whichever path saved it.
                var tagCombinations = tagCombinationsByIssueId.OrderBy(c => c.Key).Select(x => x.Value).ToArray();

                var newETag = CreateETag(tagCombinations);
                var newTagCombinations = new StoredTagCombinations(tagCombinations, null, newETag);

                await SaveTagCombinationsAsync(newTagCombinations, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Without multitenancy, exceptions are not caught here and propagate to the caller. In
        /// both modes the finally block still logs the end message.
        /// </summary>
        private async Task DoUpdateGitHubTasksAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Updating GitHub issues started.");

                if (_multitenancySettings.Enabled)
                {
                    // ToDictionary keys users by UserId and throws if two users share an id.
                    var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(x => x.UserId);

                    foreach (var user in users)
                    {
                        var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken).ConfigureAwait(false);

                        // The update runs inside this user's scope, and SaveTagCombinationsAsync
                        // reads _userAccessor.User there to choose which cache entry to
                        // invalidate.
                        using (_userContextScopeFactory.Create(userContext))
                        {
                            var snapshot = _appSettings.GetSnapshot(SettingsScopes.User(user.Key));
                            // Users without a GitHub admin access token in their user-scoped
                            // settings are skipped.
                            if (snapshot.GetGitHubAdminUser(_ie)?.AccessToken != null)
                            {
                                try
                                {
                                    await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                                }
                                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                                {
                                    _logger.LogError(ex, "Updating GitHub issues failed for user {UserId}.", user.Key);
                                }
                            }
                        }
                    }

                    return;
                }

                var settingsSnapshot = _appSettings.GetSnapshot();
                if (settingsSnapshot.GetGitHubAdminUser(_ie)?.AccessToken != null)
                {
                    await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                _logger.LogInformation("Updating GitHub issues ended.");
            }
        }

        /// <summary>
        /// Returning early when the ETag is unchanged skips both the store write and the cache
        /// invalidation.
        /// </summary>
        private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
        {
            var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);

            var tagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
            if (tagCombinations == null)
            {
                return;
            }

            await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        }

        private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
        {
            await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);

            // Under multitenancy only the current user's cache entry is invalidated; otherwise the
            // null key targets the single shared cache. The cache is cleared after the store is
            // written, so a read in between cannot cache the old combinations again.
            _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : default(int?));
        }
        
        private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken = default)
        {
            // All distinct issues are materialized and sorted by id before conversion, so the
            // order the source returns them in cannot change the ETag. Each combination holds the
            // tag list, a null second argument and JSON with the issue id and assignee ids.
            var tagCombinations = (await GetNewDistinctIssuesAsync(_dataProvider.GetIssueForSelectedRepositoriesForAllAsync, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false)).OrderBy(x => x.Id)
                    .Select(x => new StoredTagCombination(CreateTagListFromIssue(x).ToList(),
                        null,
                        new GithubTagCombinationCustomData(x.Id, x.Assignees.Select(i => i.Id).ToArray()).ToJson()))
                    .ToArray();

            var newETag = CreateETag(tagCombinations);
            // newETag is never null, so the comparison is safe even when oldETag is null.
            if (newETag.Equals(oldETag))
            {
                return null;
            }

            return new StoredTagCombinations(tagCombinations, null, newETag);

        }

        /// <summary>
        /// Hashes the JSON of the combinations and wraps the Base64 result in double quotes; for
        /// example, a hash of abc= becomes the string "abc=" including the quotes.
        /// </summary>
        private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
        {
            return $"\"{HashHelper.GetHashAsBase64String(tagCombinations.ToJson())}\"";
        }

        private IAsyncEnumerable<Issue> GetNewDistinctIssuesAsync(Func<CancellationToken, IAsyncEnumerable<Issue>> getIssues, CancellationToken cancellationToken)
        {
            // DistinctBy keeps only the first issue seen for each id, so an issue returned more
            // than once yields a single combination.
            return getIssues(cancellationToken).DistinctBy(i => i.Id);
        }

        /// <summary>
        /// Yields the repository name, if present, then the title with commas replaced by spaces
        /// plus the issue number. For example, repository api with title "Fix a, b" and number 12
        /// gives api and "Fix a  b #12", with two spaces where the comma was.
        /// </summary>
        private IEnumerable<string?> CreateTagListFromIssue(Issue issue)
        {
            if (!string.IsNullOrEmpty(issue.Repository.Name))
            {
                yield return issue.Repository.Name;
            }

            yield return $"{issue.Title.Replace(',', ' ')} #{issue.Number}";
        }
    }
}
