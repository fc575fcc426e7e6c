/*
 * Streams the cached tag combinations with the configured starting tags added, and asks the
 * updater to refresh them. Both paths stop without output when no admin user is found, and log and
 * stop when no FreshBooks user is connected. When the settings ask for assigned-only, a
 * combination is yielded only if its custom-data JSON lists the connected user's id.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Microsoft.Extensions.Logging;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.Json;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

public class FreshBooksTagSource : ITagSource
{
    private readonly IE _ie;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<FreshBooksTagSource> _logger;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly FreshBooksTagCombinationsUpdater _tagCombinationsUpdater;

    public FreshBooksTagSource(
        IE ie,
        GlobalAppSettings appSettings,
        ILogger<FreshBooksTagSource> logger,
        TagCombinationsCache tagCombinationsCache,
        FreshBooksTagCombinationsUpdater tagCombinationsUpdater)
    {
        _ie = ie;
        _appSettings = appSettings;
        _logger = logger;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationsUpdater = tagCombinationsUpdater;
    }
        
    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // One snapshot is read per enumeration, so a settings change takes effect on the next call
        // rather than midway through one.
        var settings = _appSettings.GetSnapshot();
        var adminUser = settings.GetFreshBooksAdminUser(_ie);
        if (adminUser == null)
        {
            yield break;
        }

        var user= settings.GetFreshBooksUser();
        if (user == null)
        {
            _logger.LogInformation("Not getting FreshBooks tasks. User not connected");
            yield break;
        }

        var freshBooksSettings = settings.GetFreshBooksSettings();
        TagCombination? item = null;
        // A null result means the store had nothing, so the enumeration ends empty.
        var tagCombinations = await _tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        
        if (tagCombinations is null)
        {
            yield break;
        }

        foreach (var tagCombination in tagCombinations.TagCombinations)
        {
            // Missing FreshBooks settings pass null as the starting tags.
            var tags = ((IEnumerable<string>)tagCombination.Tags)
                .AddStartingTags(freshBooksSettings?.StartingTags);

            // Comparing with true treats missing settings or an unset flag as off, so every
            // combination is then yielded without filtering.
            if (freshBooksSettings?.AssignedOnly != true)
            {
                item = new TagCombination(tags, tagCombination.Notes, tagCombination.CustomData);
                yield return item;
                continue;
            }
            
            // In assigned-only mode a combination without custom data is dropped. With UserIds [3,
            // 7], user 7 gets it and user 5 does not. Invalid JSON makes Deserialize throw, which
            // ends the enumeration.
            if (tagCombination.CustomData is not null)
            {
                var data = JsonSerializer.Deserialize<FreshBooksTagCombinationCustomData>(tagCombination.CustomData, JsonOptions.Default);
                if (data?.UserIds != null && data.UserIds.Contains(user.Id))
                {
                    item = new TagCombination(tags, tagCombination.Notes, tagCombination.CustomData);
                    yield return item;
                }
            }
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var settings = _appSettings.GetSnapshot();
        var adminUser = settings.GetFreshBooksAdminUser(_ie);
        if (adminUser == null)
        {
            return;
        }

        var user = settings.GetFreshBooksUser();
        if (user == null)
        {
            _logger.LogInformation("Not updating FreshBooks services. User not connected");
            return;
        }

        // Only the updater is called here; the cache is not cleared, so GetAsync can keep
        // returning cached entries.
        await _tagCombinationsUpdater.UpdateFreshBooksServicesForLastHourAsync(cancellationToken);
    }
}
