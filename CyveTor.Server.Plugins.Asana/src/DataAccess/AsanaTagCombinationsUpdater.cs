/*
 * Rebuilds the stored list of tag combinations from Asana projects and tasks, giving each task two
 * tags: its project name and its name plus ID. A full update reads every project's tasks through
 * DataProvider, hashes the list into an ETag and saves only when that differs from the stored
 * ETag. A last-hour update merges recently returned tasks into the stored list by task ID. Both
 * public updates go through one SingleInstanceTask, and every save also clears a
 * TagCombinationsCache entry. In multi-tenant mode the full update runs once per user inside that
 * user's context scope.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using CyveTor.Server.Plugins.Asana.Settings;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

public class AsanaTagCombinationsUpdater
{
	private readonly ILogger<AsanaTagCombinationsUpdater> _logger;
	private readonly GlobalAppSettings _appSettings;
	private readonly UserContextFactory _userContextFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IUserDatabase _userDatabase;
	private readonly IE _ie;
	private readonly TagCombinationsCache _tagCombinationsCache;
	private readonly ITagCombinationStore _tagCombinationStore;
	private readonly IUserAccessor _userAccessor;
	private readonly DataProvider _dataProvider;

	/// <summary>
	/// Both public update methods share this one guard instead of having one each.
	/// </summary>
	private readonly SingleInstanceTask _updaterSingleInstanceTask = new();

	public AsanaTagCombinationsUpdater(ILogger<AsanaTagCombinationsUpdater> logger,
		GlobalAppSettings appSettings,
		IMultitenancySettings multitenancySettings,
		IUserDatabase userDatabase,
		IUserContextScopeFactory userContextScopeFactory,
		UserContextFactory userContextFactory,
		IE ie,
		TagCombinationsCache tagCombinationsCache,
		ITagCombinationStore tagCombinationStore,
		IUserAccessor userAccessor,
		DataProvider dataProvider)
	{
		_logger = logger;
		_appSettings = appSettings;
		_multitenancySettings = multitenancySettings;
		_userDatabase = userDatabase;
		_userContextScopeFactory = userContextScopeFactory;
		_userContextFactory = userContextFactory;
		_ie = ie;
		_tagCombinationsCache = tagCombinationsCache;
		_tagCombinationStore = tagCombinationStore;
		_userAccessor = userAccessor;
		_dataProvider = dataProvider;
	}

	/// <summary>
	/// The scheduler maps the returned bool to its next delay. The value comes from the guard,
	/// because DoUpdateAsanaTasksAsync itself returns no result.
	/// </summary>
	public Task<bool> UpdateAsanaTasksAsync(CancellationToken cancellationToken = default)
		=> _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(()
				=> DoUpdateAsanaTasksAsync(cancellationToken)
			, false);

	/// <summary>
	/// Tag combination creation.
	/// </summary>
	public async Task InitStoredTagCombinationForTenantAsync(
		CancellationToken cancellationToken = default)
	{
		// Passing null as the old ETag makes the comparison fail, so a full list is built and
		// saved even when it matches the stored one.
		var storedTagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);

		if (storedTagCombinations != null)
		{
			await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken)
				.ConfigureAwait(false);
		}
	}

	public async Task UpdateAsanaTasksForLastHourAsync(CancellationToken cancellationToken = default)
		=> await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(()
				=> DoUpdateAsanaTasksForLastHourAsync(cancellationToken)
			, true);

	private async Task DoUpdateAsanaTasksAsync(CancellationToken cancellationToken)
	{
		try
		{
			_logger.LogInformation("Updating Asana services started.");

			if (_multitenancySettings.Enabled)
			{
				// Keyed by UserId, so duplicate IDs from the user database make ToDictionary throw
				// before any user is processed.
				var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(x => x.UserId);
				foreach (var user in users)
				{
					var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken).ConfigureAwait(false);
					// The scope covers the per-user settings lookup, the update and its save.
					using (_userContextScopeFactory.Create(userContext))
					{
						// Users without an Asana admin refresh token in their user-scoped settings
						// are skipped.
						var adminUser = _appSettings.GetSnapshot(SettingsScopes.User(user.Key))
							.GetAsanaAdminUser(_ie);
						if (adminUser?.RefreshToken != null)
						{
							// A failure for one user is logged and the loop moves on to the next
							// user. Once cancellation is requested the exception escapes and ends
							// the whole run.
							try
							{
								await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
							}
							catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
							{
								_logger.LogError(ex, "Updating Asana tasks failed for user {UserId}.", user.Key);
							}
						}
					}
				}
			}
			else
			{
				var adminUser = _appSettings.GetSnapshot().GetAsanaAdminUser(_ie);

				if (adminUser?.RefreshToken != null)
				{
					await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
				}
			}
		}
		finally
		{
			_logger.LogInformation("Updating Asana tasks ended.");
		}
	}

	private async Task DoUpdateAsanaTasksForLastHourAsync(
		CancellationToken cancellationToken = default)
	{
		// The stored list is read without the caller's token, so cancelling the run cannot
		// interrupt this read.
		var loadedTagCombinations =
			await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);

		// An empty store yields an empty map. Otherwise each stored CustomData must deserialize to
		// Asana custom data and every task ID must be unique, or building the dictionary throws.
		var tagCombinationsByIds = loadedTagCombinations == null
			? new Dictionary<string, StoredTagCombination>()
			: loadedTagCombinations.TagCombinations.ToDictionary(x => JsonSerializer.Deserialize<AsanaTagCombinationCustomData>(x.CustomData, JsonOptions.Default)!.TaskId);

		var closedWithinDays = _appSettings.GetSnapshot().GetAsanaSettings()?.ClosedWithinDays;
		// With ClosedWithinDays = 7 the cutoff is the calendar date seven days before now, with
		// the time of day dropped. With no setting, null is passed on to the provider.
		var closedSince = closedWithinDays == null
			? (DateOnly?)null
			: DateOnly.FromDateTime(Clock.System.DateTimeNow().AddDays(-closedWithinDays.Value));

		// Track if we have any new data so we should to save new data. If we do not save updatedAt will be incorrect.
		var anyNewData = false;

		// Projects are requested with no token, but WithCancellation still attaches the run's
		// token to the enumeration.
		await foreach (var project in _dataProvider.GetProjectsAsync(CancellationToken.None)
			.WithCancellation(cancellationToken))
		{
			await foreach (var task in _dataProvider.GetTasksForProjectForLastHourAsync(project.Id, closedSince, cancellationToken)
				.ConfigureAwait(false))
			{
				// A returned task replaces the stored entry with the same ID or adds a new one.
				// Stored tasks that are not returned keep their old entry.
				tagCombinationsByIds[task.Id] = new StoredTagCombination(CreateTagList(project.Name, task).ToList(), Notes: null, CustomData: new AsanaTagCombinationCustomData(task.Id, task.AssigneeId == null ? null : [task.AssigneeId]).ToDotNetJson());
				anyNewData = true;
			}
		}

		// Save new only if anything changed. If we save without any new tags updatedAt will be set to now and
		// this will break logic that if we do not have new update we should update in an hour.
		if (anyNewData)
		{
			// Sorting by task ID gives the same ETag for the same content, whatever order projects
			// and tasks arrive in.
			var tagCombinations = tagCombinationsByIds.OrderBy(c => c.Key).Select(x => x.Value).ToArray();
			var newETag = CreateETag(tagCombinations);
			var storedTagCombinations = new StoredTagCombinations(tagCombinations, null, newETag);

			await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken)
				.ConfigureAwait(false);
		}
	}

	private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
	{
		var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);

		var storedTagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
		if (storedTagCombinations == null)
		{
			return;
		}

		await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken)
			.ConfigureAwait(false);
	}

	private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken = default)
	{
		var closedWithinDays = _appSettings.GetSnapshot().GetAsanaSettings()?.ClosedWithinDays;
		var closedSince = closedWithinDays == null
			? (DateOnly?)null
			: DateOnly.FromDateTime(Clock.System.DateTimeNow().AddDays(-closedWithinDays.Value));

		var tagList = new List<StoredTagCombination>();

		await foreach (var project in _dataProvider.GetProjectsAsync(cancellationToken)
			.ConfigureAwait(false))
		{
			await foreach (var task in _dataProvider.GetTasksForProjectAsync(project.Id, closedSince, cancellationToken)
				.ConfigureAwait(false))
			{
				tagList.Add(new(CreateTagList(project.Name, task).ToList(), Notes: null, CustomData: new AsanaTagCombinationCustomData(task.Id, task.AssigneeId == null ? null : [task.AssigneeId]).ToDotNetJson()));
			}
		}

		// Unlike the last-hour path, this list keeps the order the provider returns, so a change
		// in that order alone also changes the ETag.
		var newETag = CreateETag(tagList);
		if (newETag.Equals(oldETag))
		{
			return null;
		}

		return new StoredTagCombinations(tagList, null, newETag);
	}

	/// <summary>
	/// Serializes the list as compact JSON, hashes it and wraps the base64 hash in double quotes.
	/// Equal lists in equal order give equal ETags.
	/// </summary>
	static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations) => $"\"{HashHelper.GetHashAsBase64String(tagCombinations.ToJson(Formatting.None))}\"";

	private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
	{
		await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
		// In multi-tenant mode the current user from the active context scope selects the cache
		// entry. Otherwise null is passed. Cleared after the write, so a read in between cannot cache the old list.
		_tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
	}

	/// <summary>
	/// For project "Web" and task 42 named "Fix, test", this yields "Web" and then "Fix  test #42",
	/// with the comma turned into a space.
	/// </summary>
	private IEnumerable<string> CreateTagList(string projectName, AsanaTask task)
	{
		yield return projectName;

		yield return FormatTag(task.Id, task.Name);
	}

	static string FormatTag(string taskId, string taskName) => $"{taskName.Replace(',', ' ')} #{taskId}";
}
