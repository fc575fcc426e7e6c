/*
 * Adds JSON conversion on top of TagCombinationListDatabase's raw string content. GetAsync
 * deserializes the stored content into StoredTagCombinations. SaveAsync serializes, saves under
 * the combinations' ETag, then deserializes what the database returns. Both directions use
 * JsonOptions.Default, so the formats match.
 */
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public static class TagCombinationListDatabaseExtensions
{
    public static async Task<TagCombinationList?> GetAsync(
        this TagCombinationListDatabase database,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        var tagCombinationListMetadata = await database.GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);
        // Returns null when nothing is stored for this plugin and user, and a null ETag becomes an
        // empty string.
        return tagCombinationListMetadata == null ? null
            : new TagCombinationList(tagCombinationListMetadata.OwnerId, tagCombinationListMetadata.PluginId, StoredTagCombinationsDocument.FromDocument(Deserialize(tagCombinationListMetadata.Content)), tagCombinationListMetadata!.ETag ?? "", tagCombinationListMetadata.Timestamp, tagCombinationListMetadata.UpdatedUtcTime);
    }

    public static async Task<TagCombinationList> SaveAsync(
        this TagCombinationListDatabase database,
        StoredTagCombinations tagCombinations,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        // The result is rebuilt from the returned content rather than the input, so it reflects
        // what was stored along with its timestamps.
        var tagCombinationListMetadata = await database.SaveContentAsync(Serialize(StoredTagCombinationsDocument.ToDocument(tagCombinations)), tagCombinations.ETag, pluginId, cancellationToken).ConfigureAwait(false);
        return new TagCombinationList(tagCombinationListMetadata.OwnerId, tagCombinationListMetadata.PluginId, StoredTagCombinationsDocument.FromDocument(Deserialize(tagCombinationListMetadata.Content)), tagCombinationListMetadata.ETag ?? "", tagCombinationListMetadata.Timestamp, tagCombinationListMetadata.UpdatedUtcTime);
    }

    private static string Serialize(StoredTagCombinationsDocument tagCombinationList)
    {
        return JsonSerializer.Serialize(tagCombinationList, JsonOptions.Default);
    }

    private static StoredTagCombinationsDocument Deserialize(string content)
    {
        // JSON that decodes to null throws InvalidOperationException; malformed JSON throws from
        // the serializer itself.
        return JsonSerializer.Deserialize<StoredTagCombinationsDocument>(content, JsonOptions.Default) ??
               throw new InvalidOperationException("Failed to deserialize StoredTagCombinationsDocument");
    }
}
