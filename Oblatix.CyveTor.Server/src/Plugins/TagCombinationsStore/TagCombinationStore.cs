/*
 * A per-plugin ITagCombinationStore that fixes the plugin id from PluginContext when it is built
 * and forwards every call to TagCombinationListDatabase. A plugin therefore never supplies its own
 * id. The user scope comes from the database's tenant accessor at call time.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationStore : ITagCombinationStore
{
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;

    private readonly string _pluginId;

    public TagCombinationStore(TagCombinationListDatabase tagCombinationListDatabase, PluginContext pluginContext)
    {
        _tagCombinationListDatabase = tagCombinationListDatabase;
        // The plugin id is read once here, so one instance always works on a single plugin's data.
        _pluginId = pluginContext.Spec.Id;
    }

    public async Task SaveAsync(StoredTagCombinations storedTagCombinations, CancellationToken cancellationToken = default)
    {
        // The stored list returned by the save is discarded.
        await _tagCombinationListDatabase.SaveAsync(storedTagCombinations, _pluginId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        var tagCombinationList = await _tagCombinationListDatabase.GetAsync(_pluginId, cancellationToken).ConfigureAwait(false);
        // Null when this plugin and user have nothing stored.
        return tagCombinationList?.TagCombinations;
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        await _tagCombinationListDatabase.DeleteAsync(_pluginId, cancellationToken).ConfigureAwait(false);
    }

    public Task<string?> GetETagAsync(CancellationToken cancellationToken = default)
    {
        return _tagCombinationListDatabase.GetETagAsync(_pluginId, cancellationToken);
    }
}
