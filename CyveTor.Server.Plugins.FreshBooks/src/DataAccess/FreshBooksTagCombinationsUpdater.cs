using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

/// <summary>
/// Builds tag combinations from the chosen business's projects and their services, one for each
/// project and one for each of its services, and saves them to the tag combination store, per user
/// when multitenancy is on. Completed projects are left out unless the settings show them.
/// </summary>
public class FreshBooksTagCombinationsUpdater
{
    private readonly ILogger<FreshBooksTagCombinationsUpdater> _logger;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly UserContextFactory _userContextFactory;
    private readonly IE _ie;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly ITagCombinationStore _tagCombinationStore;
    private readonly IUserAccessor _userAccessor;
    private readonly DataProvider _dataProvider;
    private readonly SingleInstanceTask _updaterSingleInstanceTask = new();

    public FreshBooksTagCombinationsUpdater(ILogger<FreshBooksTagCombinationsUpdater> logger, GlobalAppSettings appSettings, IMultitenancySettings multitenancySettings, IUserDatabase userDatabase, IUserContextScopeFactory userContextScopeFactory, UserContextFactory userContextFactory, IE ie, TagCombinationsCache tagCombinationsCache, ITagCombinationStore tagCombinationStore, IUserAccessor userAccessor, DataProvider dataProvider)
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
    /// Overlapping calls do not start a second update; the call that finds one running gets false.
    /// </summary>
    public Task<bool> UpdateFreshBooksServicesAsync(CancellationToken cancellationToken = default) =>
        _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateFreshBooksServicesAsync(cancellationToken), false);

    public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken).ConfigureAwait(false);
        if (tagCombinations != null)
        {
            await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Merges the projects changed within the last hour into the stored combinations.
    /// </summary>
    public async Task UpdateFreshBooksServicesForLastHourAsync(CancellationToken cancellationToken = default)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            return;
        }

        var existing = await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
        var tagCombinationsByIds = existing != null
            ? existing.TagCombinations
                .Select(tc => (tc, data: JsonSerializer.Deserialize<FreshBooksTagCombinationCustomData>(tc.CustomData!, JsonOptions.Default)!))
                .Select(x => KeyValuePair.Create(new ProjectServiceIdsKey(x.data.ProjectId, x.data.ServiceId), x.tc))
                .DistinctBy(kv => kv.Key).ToDictionary()
            : new Dictionary<ProjectServiceIdsKey, StoredTagCombination>();

        var projects = await _dataProvider.GetProjectsForLastHourAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        if (projects.Length == 0)
        {
            return;
        }

        var clientNames = await GetClientNamesAsync(settings, cancellationToken).ConfigureAwait(false);
        foreach (var project in projects)
        {
            // A project that was completed since loses its combinations when completed ones are hidden.
            foreach (var key in tagCombinationsByIds.Keys.Where(k => k.ProjectId == project.Id).ToArray())
            {
                tagCombinationsByIds.Remove(key);
            }

            foreach (var (key, combination) in GetTagCombinations([project], settings, clientNames))
            {
                tagCombinationsByIds[key] = combination;
            }
        }

        var combinations = tagCombinationsByIds.OrderBy(c => c.Key).Select(x => x.Value).ToArray();
        await SaveTagCombinationsAsync(new StoredTagCombinations(combinations, null, CreateETag(combinations)), cancellationToken).ConfigureAwait(false);
    }

    private async Task DoUpdateFreshBooksServicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Updating FreshBooks services started.");
            if (_multitenancySettings.Enabled)
            {
                foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
                    using var scope = _userContextScopeFactory.Create(userContext);
                    if (_appSettings.GetSnapshot(SettingsScopes.User(user.UserId)).GetFreshBooksAdminUser(_ie)?.RefreshToken != null)
                    {
                        await UpdateTagCombinationsAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else if (_appSettings.GetSnapshot().GetFreshBooksAdminUser(_ie)?.RefreshToken != null)
            {
                await UpdateTagCombinationsAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _logger.LogInformation("Updating FreshBooks services ended.");
        }
    }

    private async Task UpdateTagCombinationsAsync(CancellationToken cancellationToken)
    {
        var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
        var tagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
        if (tagCombinations != null)
        {
            await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Null when the business is not chosen yet, or when the combinations give the stored ETag.
    /// </summary>
    private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetFreshBooksSettings();
        if (settings == null)
        {
            return null;
        }

        var projects = await _dataProvider.GetProjectsAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var clientNames = await GetClientNamesAsync(settings, cancellationToken).ConfigureAwait(false);
        var combinations = GetTagCombinations(projects, settings, clientNames).OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
        var eTag = CreateETag(combinations);
        return eTag.Equals(oldETag) ? null : new StoredTagCombinations(combinations, null, eTag);
    }

    private async Task<Dictionary<int, string>> GetClientNamesAsync(FreshBooksSettings settings, CancellationToken cancellationToken)
    {
        if (!settings.ShowClientName)
        {
            return [];
        }

        var clients = await _dataProvider.GetClientsAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return clients.ToDictionary(c => c.Id, c => c.Organization is { Length: > 0 } organization ? organization : $"{c.FirstName} {c.LastName}".Trim());
    }

    /// <summary>
    /// A project gives the tags [client,] "Title #project"; each of its services [client,] "Title",
    /// "Service #project;service". The custom data keeps the ids and the project's members.
    /// </summary>
    private static IEnumerable<KeyValuePair<ProjectServiceIdsKey, StoredTagCombination>> GetTagCombinations(
        IEnumerable<FreshBooksProject> projects, FreshBooksSettings settings, Dictionary<int, string> clientNames)
    {
        foreach (var project in projects.Where(p => settings.ShowCompletedProjects || !p.Completed))
        {
            var clientTag = project.ClientId is { } clientId && clientNames.TryGetValue(clientId, out var clientName) ? clientName.Replace(',', ' ') : null;
            var userIds = project.Members?.Select(m => m.Id).ToArray() ?? [];
            string[] prefix = clientTag is null ? [] : [clientTag];

            yield return KeyValuePair.Create(new ProjectServiceIdsKey(project.Id, null), new StoredTagCombination(
                [.. prefix, FreshBooksTagFormatter.FormatTag(project.Id, project.Title)],
                null,
                new FreshBooksTagCombinationCustomData(project.Id, null, userIds).ToDotNetJson(JsonOptions.Default)));

            foreach (var service in project.Services.DistinctBy(s => s.Id))
            {
                yield return KeyValuePair.Create(new ProjectServiceIdsKey(project.Id, service.Id), new StoredTagCombination(
                    [.. prefix, project.Title.Replace(',', ' '), FreshBooksTagFormatter.FormatTag(project.Id, service.Id, service.Name)],
                    null,
                    new FreshBooksTagCombinationCustomData(project.Id, service.Id, userIds).ToDotNetJson(JsonOptions.Default)));
            }
        }
    }

    private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations) =>
        '"' + HashHelper.GetHashAsBase64String(tagCombinations.ToJson()) + '"';

    /// <summary>
    /// The cache is cleared after the write, so a read in between cannot cache the old list.
    /// </summary>
    private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
    {
        await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
    }
}
