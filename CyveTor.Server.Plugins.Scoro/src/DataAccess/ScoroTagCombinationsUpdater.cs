/*
 * Builds tag combinations from Scoro tasks and saves them to the tag-combination store,
 * invalidating the tag-combination cache after each save. Each task becomes one combination: its
 * project name when the project is known, then its name with an id suffix, plus custom-data JSON
 * holding the task id and its assigned users. The full refresh orders all tasks by id and hashes
 * them into an ETag, and it saves only when that ETag differs from the stored one; in multitenant
 * mode it repeats this per user, inside that user's context scope, for users whose settings have
 * an API key. The last-hour update merges tasks created in the past hour into the stored list by
 * task id. Both public update methods run through one shared SingleInstanceTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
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
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Scoro.DataAccess;

public class ScoroTagCombinationsUpdater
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
    private readonly ILogger<ScoroTagCombinationsUpdater> _logger;
    /// <summary>
    /// Shared by UpdateScoroTasksAsync and UpdateScoroTasksForLastHourAsync.
    /// InitStoredTagCombinationForTenantAsync does not use it.
    /// </summary>
    private readonly SingleInstanceTask _updaterSingleInstanceTask;

    public ScoroTagCombinationsUpdater(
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
        ILogger<ScoroTagCombinationsUpdater> logger)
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

    public async Task<bool> UpdateScoroTasksAsync(CancellationToken cancellationToken = default)
    {
        // The scheduler turns a true result into a one-hour wait and false into a one-minute wait.
        return await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateScoroTasksAsync(cancellationToken), false);
    }

    public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
    {
        // A null old ETag never equals the new one, so the full current list is always returned
        // and saved, whatever is already stored.
        var tagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
        if (tagCombinations != null)
        {
            await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UpdateScoroTasksForLastHourAsync(CancellationToken cancellationToken = default)
    {
        await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateScoroTasksForLastHourAsync(cancellationToken), true);
    }

    private async Task DoUpdateScoroTasksAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Updating Scoro tasks started.");
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                // ToDictionary throws if two users share a UserId, which ends the whole run.
                var usersDict = users.ToDictionary(x => x.UserId);
                foreach (var user in usersDict)
                {
                    var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken).ConfigureAwait(false);
                    // The scope is disposed at the end of each iteration, so each user's settings
                    // check and update run inside that user's own scope.
                    using var scope = _userContextScopeFactory.Create(userContext);

                    var userSettingsSnapshot = _appSettings.GetSnapshot(SettingsScopes.User(user.Key));
                    if (userSettingsSnapshot.GetScoroConfiguration(_ie)?.ApiKey != null)
                    {
                        await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                if (_appSettings.GetSnapshot().GetScoroConfiguration(_ie)?.ApiKey != null)
                {
                    await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Runs even when the update throws or is cancelled, so every start message gets a
            // matching end message.
            _logger.LogInformation("Updating Scoro tasks ended.");
        }
    }

    private async Task DoUpdateScoroTasksForLastHourAsync(CancellationToken cancellationToken = default)
    {
        // The store read and the task enumeration use CancellationToken.None, so only the project
        // fetch and the save observe the caller's token.
        var storedTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
        var tagCombinationsByTaskId = storedTagCombinations == null
            ? new Dictionary<int, StoredTagCombination>()
            : storedTagCombinations.TagCombinations.ToDictionary(x =>
                {
                    // The dictionary key comes from the Id in each stored entry's custom data, and
                    // ToDictionary throws on duplicate ids. For example, with stored ids 3 and 7,
                    // a task 9 created in the last hour is added, and a re-fetched task 7 replaces
                    // entry 7.
                    var customData = JsonSerializer.Deserialize<ScoroTagCombinationCustomData>(x.CustomData, JsonOptions.Default)!;
                    return customData.Id;
                });
        var anyNewData = false;
        var projects = await _dataProvider.GetAllProjectsAsync(cancellationToken).ConfigureAwait(false);
        var projectsById = projects.ToDictionary(x => x.ProjectId);
        // The window runs from one hour before now to now. The clock is read twice, so the end is
        // read slightly after the start.
        await foreach (var task in _dataProvider.GetTasksByCreatedFilterAsync(Clock.System.DateTimeNow().AddHours(-1),
                           Clock.System.DateTimeNow(), CancellationToken.None))
        {
            tagCombinationsByTaskId[task.EventId] = new StoredTagCombination(
                CreateTagListFromTask(task, projectsById).ToList(),
                null,
                new ScoroTagCombinationCustomData(task.EventId, task.AssignedUsers?.ToHashSet()).ToDotNetJson());
            // This is set for any task in the window, even an unchanged one. The save happens
            // without an ETag comparison.
            anyNewData = true;
        }

        if (anyNewData)
        {
            // Entries are sorted by task id, the same order the full refresh uses, so the two
            // paths build their lists and ETags the same way.
            var newTagCombinations = tagCombinationsByTaskId.OrderBy(c => c.Key).Select(x => x.Value).ToArray();
            var newETag = CreateETag(newTagCombinations);
            var newStoredTagCombinations = new StoredTagCombinations(newTagCombinations, null, newETag);
            await SaveTagCombinationsAsync(newStoredTagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
    {
        var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
        var tagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
        // A null result means the ETag is unchanged, so neither the store nor the cache is
        // touched.
        if (tagCombinations == null)
        {
            return;
        }

        await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
    {
        await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        // The cache is invalidated for the current user in multitenant mode, or globally
        // otherwise, after the new data is saved, so a read in between cannot cache the old list.
        _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
    }

    private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken = default)
    {
        var tasks = await _dataProvider.GetTasksAsync(cancellationToken).ConfigureAwait(false);
        var projects = await _dataProvider.GetAllProjectsAsync(cancellationToken).ConfigureAwait(false);
        var projectsById = projects.ToDictionary(x => x.ProjectId);
        // Sorting by EventId makes the ETag depend only on the task data, not on the order the API
        // returns tasks in.
        var newTagCombinations = tasks.OrderBy(x => x.EventId).Select(x =>
            new StoredTagCombination(
                CreateTagListFromTask(x, projectsById).ToList(),
                null,
                new ScoroTagCombinationCustomData(x.EventId, x.AssignedUsers?.ToHashSet()).ToDotNetJson()
            )).ToArray();

        var newETag = CreateETag(newTagCombinations);
        // If nothing is stored yet, oldETag is null and Equals returns false, so a first run
        // always saves.
        if (newETag.Equals(oldETag))
        {
            return null;
        }

        return new StoredTagCombinations(newTagCombinations, null, newETag);
    }

    private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
    {
        // The ETag is a base64 hash of the whole list's JSON, wrapped in double quotes as HTTP
        // entity tags are. Any change to a tag, a task id or the assigned users produces a new
        // value.
        return $"\"{HashHelper.GetHashAsBase64String(tagCombinations.ToJson())}\"";
    }

    private IEnumerable<string> CreateTagListFromTask(ScoroTask task, Dictionary<int, ScoroProject> projects)
    {
        // A task whose ProjectId is not in the dictionary gets only its name tag.
        if (projects.TryGetValue(task.ProjectId, out var project))
        {
            yield return project.ProjectName;
        }

        // Commas are replaced with spaces and the id is appended. For example, project 5 named
        // "Website" and task 12 named "Fix, deploy" give ["Website", "Fix  deploy #12"], with two
        // spaces because the comma becomes a space next to the existing one.
        yield return $"{task.EventName.Replace(',', ' ')} #{task.EventId}";
    }
}
