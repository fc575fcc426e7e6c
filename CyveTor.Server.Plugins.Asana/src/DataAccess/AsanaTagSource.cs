using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using CyveTor.Server.Plugins.Asana.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

/// <summary>
/// Offers the stored Asana tasks as tag combinations, starting tags in front; with AssignedOnly,
/// only the tasks assigned to the connected user. Nothing unless the admin and the user are
/// connected.
/// </summary>
public class AsanaTagSource(
    IE ie,
    TagCombinationsCache tagCombinationsCache,
    GlobalAppSettings appSettings,
    ILogger<AsanaTagSource> logger,
    AsanaTagCombinationsUpdater tagCombinationsUpdater) : ITagSource
{
    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var snapshot = appSettings.GetSnapshot();
        var asanaUser = snapshot.GetAsanaUser();
        if (snapshot.GetAsanaAdminUser(ie) is null || asanaUser is null)
        {
            yield break;
        }

        var settings = snapshot.GetAsanaSettings();
        var storedTagCombinations = await tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        foreach (var tagCombination in storedTagCombinations?.TagCombinations ?? [])
        {
            if (settings?.AssignedOnly == true && tagCombination.CustomData != null &&
                System.Text.Json.JsonSerializer.Deserialize<AsanaTagCombinationCustomData>(tagCombination.CustomData, Oblatix.CyveTor.Shared.Json.JsonOptions.Default)?.UserIds?.Contains(asanaUser.Id) != true)
            {
                continue;
            }

            yield return new TagCombination(tagCombination.Tags.AddStartingTags(settings?.StartingTags), tagCombination.Notes, tagCombination.CustomData);
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = appSettings.GetSnapshot();
        if (snapshot.GetAsanaAdminUser(ie) is null || snapshot.GetAsanaUser() is null)
        {
            logger.LogInformation("Not updating Asana tasks. Not connected");
            return;
        }

        await tagCombinationsUpdater.UpdateAsanaTasksForLastHourAsync(cancellationToken).ConfigureAwait(false);
    }
}
