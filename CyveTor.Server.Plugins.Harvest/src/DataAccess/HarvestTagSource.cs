using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Settings;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

/// <summary>
/// Offers the stored Harvest project tasks as tag combinations, prefixed with the starting tags,
/// and with AssignedOnly only those of projects the connected user is assigned to.
/// </summary>
public class HarvestTagSource : ITagSource
{
    private readonly IE _ie;
    private readonly GlobalAppSettings _appSettings;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly HarvestTagCombinationsUpdater _tagCombinationsUpdater;

    public HarvestTagSource(IE ie, GlobalAppSettings appSettings, TagCombinationsCache tagCombinationsCache, HarvestTagCombinationsUpdater tagCombinationsUpdater)
    {
        _ie = ie;
        _appSettings = appSettings;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationsUpdater = tagCombinationsUpdater;
    }

    /// <summary>
    /// Yields nothing without an admin user and a connected user.
    /// </summary>
    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var settings = _appSettings.GetSnapshot();
        var user = settings.GetHarvestUser();
        if (settings.GetHarvestAdminUser(_ie) == null || user == null)
        {
            yield break;
        }

        var harvestSettings = settings.GetHarvestSettings();
        var tagCombinations = await _tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        foreach (var tagCombination in tagCombinations?.TagCombinations ?? [])
        {
            if (harvestSettings?.AssignedOnly == true &&
                JsonSerializer.Deserialize<HarvestTagCombinationCustomData>(tagCombination.CustomData!, JsonOptions.Default)?.UserIds.Contains(user.Id) != true)
            {
                continue;
            }

            yield return new TagCombination(((IEnumerable<string>)tagCombination.Tags).AddStartingTags(harvestSettings?.StartingTags),
                tagCombination.Notes, tagCombination.CustomData);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var settings = _appSettings.GetSnapshot();
        if (settings.GetHarvestAdminUser(_ie) != null && settings.GetHarvestUser() != null)
        {
            await _tagCombinationsUpdater.UpdateHarvestProjectForLastHourAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
