/*
 * Turns Jira issues from DataProvider into stored tag combinations, one per issue, each holding
 * the issue's tags and JSON custom data with its id and assignee account id. The full path
 * (UpdateJiraIssuesAsync, per user under multitenancy) hashes the complete ordered list into an
 * ETag and saves only when it differs from the stored one. The last-hour path merges recent issues
 * into the stored set by issue id and saves the merged set. Both paths run through one
 * SingleInstanceTask, and every save clears TagCombinationsCache afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Jira.DataAccess
{
	public class JiraTagCombinationsUpdater
	{
		private readonly DataProvider _dataProvider;
		private readonly GlobalAppSettings _appSettings;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly TagCombinationsCache _tagCombinationsCache;
		private readonly IUserAccessor _userAccessor;
		private readonly ITagCombinationStore _tagCombinationStore;
		private readonly UserContextFactory _userContextFactory;
		private readonly IUserContextScopeFactory _userContextScopeFactory;
		private readonly IUserDatabase _userDatabase;
		private readonly IE _ie;

		private readonly ILogger<JiraTagCombinationsUpdater> _logger;
		/// <summary>
		/// Created once and shared by UpdateJiraIssuesAsync and UpdateJiraIssuesForLastHourAsync,
		/// so both update kinds go through the same instance.
		/// </summary>
		private readonly SingleInstanceTask _updaterSingleInstanceTask;

		public JiraTagCombinationsUpdater(
			DataProvider dataProvider,
			GlobalAppSettings appSettings,
			IMultitenancySettings multitenancySettings,
			TagCombinationsCache tagCombinationsCache,
			IUserAccessor userAccessor,
			ITagCombinationStore tagCombinationStore,
			UserContextFactory userContextFactory,
			IUserContextScopeFactory userContextScopeFactory,
			IUserDatabase userDatabase,
			IE ie,
			ILogger<JiraTagCombinationsUpdater> logger)
		{
			_dataProvider = dataProvider;
			_appSettings = appSettings;
			_multitenancySettings = multitenancySettings;
			_tagCombinationsCache = tagCombinationsCache;
			_userAccessor = userAccessor;
			_tagCombinationStore = tagCombinationStore;
			_userContextFactory = userContextFactory;
			_userContextScopeFactory = userContextScopeFactory;
			_userDatabase = userDatabase;
			_ie = ie;
			_logger = logger;
			_updaterSingleInstanceTask = new SingleInstanceTask();
		}

		public async Task<bool> UpdateJiraIssuesAsync(CancellationToken cancellationToken = default)
		{
			return await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateJiraIssuesAsync(cancellationToken), false);
		}

		public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
		{
			// A null old ETag never equals the quoted string CreateETag returns, so a result
			// always comes back and is always saved, whatever is stored.
			var newStoredTagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
			if (newStoredTagCombinations != null)
			{
				await SaveTagCombinationsAsync(newStoredTagCombinations, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task UpdateJiraIssuesForLastHourAsync(CancellationToken cancellationToken = default)
		{
			await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateJiraTasksForLastHourAsync(cancellationToken), true);
		}

		private async Task DoUpdateJiraIssuesAsync(CancellationToken cancellationToken)
		{
			try
			{
				_logger.LogInformation("Updating Jira issues started.");

				// Every user from the user database is visited, and each one's work runs inside a
				// scope created from that user's context; ToDictionary throws if two users share a
				// UserId.
				if (_multitenancySettings.Enabled)
				{
					// get all users
					var users = (await _userDatabase.GetAllUsersAsync(cancellationToken)
							.ConfigureAwait(false))
						.ToDictionary(x => x.UserId);

					// for each user check if Jira is connected
					foreach (var user in users)
					{
						var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken)
							.ConfigureAwait(false);
						using (_userContextScopeFactory.Create(userContext))
						{
							var configuration = _appSettings.GetSnapshot(SettingsScopes.User(user.Key))
								.GetJiraAdminUser(_ie);
							// Users whose Jira admin settings lack a refresh token are skipped.
							if (configuration?.RefreshToken == null)
							{
								continue;
							}
							// Updates tag combinations for the user
							try
							{
								// A failure for one user is logged and the loop moves to the next
								// user; once cancellation is requested the exception leaves the
								// method instead.
								await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
							}
							catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
							{
								_logger.LogError(ex, "Updating Jira issues failed for user {UserId}.", user.Key);
							}
						}
					}
				}
				else
				{
					// Updates tag combinations for the one user
					var configuration = _appSettings.GetSnapshot()
						.GetJiraAdminUser(_ie);
					// Without a refresh token nothing is fetched; the finally block still logs the
					// end.
					if (configuration?.RefreshToken == null)
					{
						return;
					}
					await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
				}
			}
			finally
			{
				_logger.LogInformation("Updating Jira issues ended.");
			}
		}

		private async Task DoUpdateJiraTasksForLastHourAsync(CancellationToken cancellationToken = default)
		{
			// The stored entries are keyed by the issue id parsed from each entry's CustomData;
			// ToDictionary throws if two stored entries carry the same id, and a null store result
			// starts from an empty map.
			var tenantTagCombinations = (await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false));
			var tagCombinationsByIssueId = tenantTagCombinations != null
				? tenantTagCombinations.TagCombinations.ToDictionary(x => JsonSerializer.Deserialize<JiraTagCombinationCustomData>(x.CustomData).Id)
				: new Dictionary<string, StoredTagCombination>();

			var anyNewData = false;
			// Issues from the last hour are read; the token reaches the enumeration through
			// WithCancellation rather than the call itself.
			var lastHourEntries = _dataProvider.GetIssuesAsync(CancellationToken.None, Clock.System.DateTimeNow().AddHours(-1))
				.WithCancellation(cancellationToken);
			await foreach (var issue in lastHourEntries)
			{
				// An issue already stored is replaced and a new one is added; entries not returned
				// in this hour stay as they were.
				tagCombinationsByIssueId[issue.Id] =
					new StoredTagCombination(
						CreateTagListFromIssue(issue).ToList(),
						null,
						new JiraTagCombinationCustomData(issue.Id, issue.Assignee?.AccountId).ToJson(Newtonsoft.Json.Formatting.None));
				anyNewData = true;
			}

			// No issues in the last hour means the store and cache are left untouched.
			if (anyNewData == false)
			{
				return;
			}
			// Sorting by issue id keeps the same order as GetNewTagCombinationsAsync, so an equal
			// set of entries serializes and hashes to the same ETag on either path.
			var tagCombinations = tagCombinationsByIssueId
				.OrderBy(c => c.Key)
				.Select(x => x.Value)
				.ToArray();
			var tagETag = CreateETag(tagCombinations);
			var storedTagCombinations = new StoredTagCombinations(tagCombinations, null, tagETag);

			await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken).ConfigureAwait(false);
		}

		private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
		{
			// The stored ETag is the hash of the last saved list, so comparing it with a fresh
			// hash detects any change without comparing entries.
			var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
			var newStoredTagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
			if (newStoredTagCombinations == null)
			{
				// etag is the same => nothing to update
				return;
			}

			await SaveTagCombinationsAsync(newStoredTagCombinations, cancellationToken).ConfigureAwait(false);
		}

		private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
		{
			await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken)
				.ConfigureAwait(false);
			// Under multitenancy the cache is cleared for the current user only; otherwise a null
			// key is passed. Cleared after the write, so a read in between cannot cache the old list.
			_tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
		}

		private async Task<StoredTagCombinations> GetNewTagCombinationsAsync(string oldETag, CancellationToken cancellationToken = default)
		{
			// All issues are loaded into memory and ordered by Id before hashing, since the ETag
			// depends on entry order.
			var tagCombinations = (await _dataProvider.GetIssuesAsync(cancellationToken)
					.ToArrayAsync(cancellationToken).ConfigureAwait(false))
				.OrderBy(x => x.Id)
				.Select(
					x => new StoredTagCombination(
						CreateTagListFromIssue(x).ToList(),
						null,
						new JiraTagCombinationCustomData(x.Id, x.Assignee?.AccountId).ToJson(Newtonsoft.Json.Formatting.None)))
				.ToArray();
			var newETag = CreateETag(tagCombinations);
			// An equal ETag means the serialized list is unchanged, so null tells callers to skip
			// the save.
			if (newETag.Equals(oldETag))
			{
				return null;
			}
			var newStoredTagCombinations = new StoredTagCombinations(tagCombinations, null, newETag);
			return newStoredTagCombinations;
		}

		private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
		{
			// The ETag is the Base64 hash of the compact JSON of the list, wrapped in double
			// quotes; any change to a tag, the order or the custom data changes it.
			return '"' + HashHelper.GetHashAsBase64String(tagCombinations.ToJson(Newtonsoft.Json.Formatting.None)) + '"';
		}

		private IEnumerable<string> CreateTagListFromIssue(Issue issue)
		{
			// An issue in project "Portal" with summary "Fix login, logout" and key "AB-1" gives
			// the tags "Portal" and "Fix login  logout #AB-1"; a missing or empty project name
			// yields only the second tag.
			if (!string.IsNullOrEmpty(issue.Project?.Name))
			{
				yield return issue.Project.Name;
			}

			// Commas in the summary become spaces, so this tag holds no comma; a null summary
			// gives just " #" plus the key.
			yield return issue.Summary?.Replace(',', ' ') + " #" + issue.Key;
		}
	}
}
