/*
 * Builds the stored list of Harvest tag combinations, with one entry per distinct project and
 * assignment id pair, from projects fetched through DataProvider. It saves the list only when its
 * hash-based ETag differs from the stored one. A full refresh runs once per tenant user when
 * multitenancy is on, and once otherwise. It runs only where a Harvest admin user with a refresh
 * token is configured. UpdateHarvestProjectForLastHourAsync instead merges recently changed
 * projects into the existing list. Every save clears the tag-combinations cache afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

public class HarvestTagCombinationsUpdater
{
  private readonly ILogger<HarvestTagCombinationsUpdater> _logger;
  private readonly GlobalAppSettings _appSettings;
  private readonly IMultitenancySettings _multitenancySettings;
  private readonly IUserDatabase _userDatabase;
  private readonly IUserContextScopeFactory _userContextScopeFactory;
  private readonly UserContextFactory _userContextFactory;
  private readonly Oblatix.CyveTor.Server.IE _ie;
  private readonly TagCombinationsCache _tagCombinationsCache;
  private readonly ITagCombinationStore _tagCombinationStore;
  private readonly IUserAccessor _userAccessor;

  private readonly DataProvider _dataProvider;
  /// <summary>
  /// Created once per updater, so overlapping calls on the same instance share this guard.
  /// </summary>
  private readonly SingleInstanceTask _updaterSingleInstanceTask;

  public HarvestTagCombinationsUpdater(ILogger<HarvestTagCombinationsUpdater> logger, GlobalAppSettings appSettings, IMultitenancySettings multitenancySettings, IUserDatabase userDatabase, IUserContextScopeFactory userContextScopeFactory, UserContextFactory userContextFactory, Oblatix.CyveTor.Server.IE ie, TagCombinationsCache tagCombinationsCache, ITagCombinationStore tagCombinationStore, IUserAccessor userAccessor, DataProvider dataProvider)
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
    _updaterSingleInstanceTask = new SingleInstanceTask();
  }

  /// <summary>
  /// The update runs through the single-instance guard, with false given as the second argument.
  /// The scheduler reads the resulting bool as whether projects exist.
  /// </summary>
  public Task<bool> UpdateHarvestTasksAsync(CancellationToken cancellationToken = default) => _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateHarvestServicesAsync(cancellationToken), false);

  public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
  {
    // Passing a null ETag means the comparison in GetNewTagCombinationsAsync never matches. The
    // list is saved whenever Harvest settings exist.
    var tagCombinationsForAllAdmins = await GetNewTagCombinationsAsync(null, cancellationToken);

    if (tagCombinationsForAllAdmins != null)
    {
      await SaveTagCombinationsAsync(tagCombinationsForAllAdmins, cancellationToken).ConfigureAwait(false);
    }
  }

  public async Task UpdateHarvestProjectForLastHourAsync(CancellationToken cancellationToken = default)
  {
    var existingTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
    // Keys are rebuilt from each entry's JSON custom data. DistinctBy keeps the first entry for a
    // repeated key, so ToDictionary does not throw on duplicates. A null store result starts from
    // an empty dictionary.
    var tagCombinationsByIds = existingTagCombinations != null
      ? existingTagCombinations.TagCombinations.Select(tc => (tc, customData: JsonSerializer.Deserialize<HarvestTagCombinationCustomData>(tc.CustomData, JsonOptions.Default)!)).Select(x => KeyValuePair.Create(new ProjectTaskIdsKey(x.customData.ProjectId, x.customData.TaskId), x.tc)).DistinctBy(kv => kv.Key).ToDictionary()
      : new Dictionary<ProjectTaskIdsKey, StoredTagCombination>();

    bool anyNewData = false;

    var projects = await _dataProvider.GetProjectsWithUsersAndTasksForLastHourAsync(cancellationToken).ConfigureAwait(false);
    foreach (var (key, combination) in GetDistinctTagCombinations(projects))
    {
      // A recent project overwrites the stored entry with the same key. Any yielded pair marks the
      // data as changed, even if the entry is identical.
      tagCombinationsByIds[key] = combination;
      anyNewData = true;
    }

    if (anyNewData)
    {
      // Sorting by key makes the array order, and so the ETag, depend on the contents rather than
      // on insertion order.
      var combinationsToSave = tagCombinationsByIds.OrderBy(c => c.Key).Select(x => x.Value).ToArray();
      var eTag = CreateETag(combinationsToSave);
      var tagCombinations = new StoredTagCombinations(combinationsToSave, null, eTag);

      await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
    }
  }

  private async Task DoUpdateHarvestServicesAsync(CancellationToken cancellationToken)
  {
    try
    {
      _logger.LogInformation("Updating Harvest tasks started.");

      if (_multitenancySettings.Enabled)
      {
        // ToDictionary throws if two users share a UserId.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(x => x.UserId);

        foreach (var user in users)
        {
          var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken).ConfigureAwait(false);
          // The user scope is disposed at the end of each loop iteration, so each user's update
          // and save run inside that user's own scope.
          using var transaction = _userContextScopeFactory.Create(userContext);

          // The admin user is read from the user's own settings scope. Users without a refresh
          // token are skipped.
          var harvestAdminUser = _appSettings.GetSnapshot(SettingsScopes.User(user.Key)).GetHarvestAdminUser(_ie);
          if (harvestAdminUser?.RefreshToken != null)
          {
            await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
          }
        }
      }
      else
      {
        var harvestAdminUser = _appSettings.GetSnapshot().GetHarvestAdminUser(_ie);
        if (harvestAdminUser?.RefreshToken != null)
        {
          await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
        }
      }
    }
    finally
    {
      _logger.LogInformation("Updating Harvest services ended.");
    }
  }

  private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
  {
    var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
    // A null result means either that Harvest settings are missing or that the freshly built list
    // hashes to the stored ETag, and in both cases nothing is saved.
    var tagCombinationsForAllAdmins = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);

    if (tagCombinationsForAllAdmins == null)
    {
      return;
    }

    await SaveTagCombinationsAsync(tagCombinationsForAllAdmins, cancellationToken).ConfigureAwait(false);
  }

  private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken = default)
  {
    // The projects are fetched before the settings check, so they are fetched even when the method
    // then returns null.
    var projects = await _dataProvider.GetProjectsWithUsersAndTasksAsync(cancellationToken).ConfigureAwait(false);

    var harvestSettings = _appSettings.GetSnapshot().GetHarvestSettings();
    if (harvestSettings == null)
    {
      return null;
    }

    var combinations = GetDistinctTagCombinations(projects).Select(kv => kv.Value).ToArray();
    var eTag = CreateETag(combinations);

    // The comparison is an ordinary string comparison. Equal ETags mean the list built now
    // serialises to the same JSON hash as the stored one.
    if (eTag.Equals(oldETag))
    {
      return null;
    }

    return new StoredTagCombinations(combinations, null, eTag);
  }

  /// <summary>
  /// This is a lazy iterator, and the key set lives only for one enumeration. For a project 5 whose
  /// Assignments hold ids 7, 7 and 9, it yields keys (5,7) and (5,9). The first entry for a key
  /// wins.
  /// </summary>
  private IEnumerable<KeyValuePair<ProjectTaskIdsKey, StoredTagCombination>> GetDistinctTagCombinations(Project[] projects)
  {
    var processedKeys = new HashSet<ProjectTaskIdsKey>();

    foreach (var project in projects)
    {
      foreach (var person in project.Assignments)
      {
        var key = new ProjectTaskIdsKey(project.Id, person.Id);
        if (!processedKeys.Add(key))
        {
          continue;
        }

        var tagCombination = new StoredTagCombination(
          CreateTagList(project.Name, project.Id, person.Name, person.Id).ToList(),
          null,
          new HarvestTagCombinationCustomData(project.Id, person.Id, project.Users.Select(x => x.Id).ToArray()).ToDotNetJson(JsonOptions.Default));

        yield return KeyValuePair.Create(key, tagCombination);
      }
    }
  }

  /// <summary>
  /// The hash of the serialised list is wrapped in double quotes, which is the quoted entity-tag
  /// form. The same list gives the same tag only if serialisation yields the same JSON.
  /// </summary>
  private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations) => '"' + HashHelper.GetHashAsBase64String(tagCombinations.ToJson()) + '"';

  private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
  {
    await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
    // The cache is cleared after the save, for the current user when multitenancy is on and
    // globally otherwise, so a read in between cannot cache the old list.
    _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
  }

  private IEnumerable<string> CreateTagList(string projectName, long projectId, string taskName, long taskId)
  {
    // The tag list always holds two entries: the plain project name first, then the formatted
    // project and task tag.
    yield return projectName;
    yield return HarvestTagFormatter.FormatTag(projectId, taskId, taskName);
  }
}
