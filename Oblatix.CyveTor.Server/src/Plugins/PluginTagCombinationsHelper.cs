/*
 * Puts optional starting tags ahead of a tag combination and normalises them all through TagUtil,
 * returning a list.
 */
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Plugins;

public static class PluginTagCombinationsHelper
{
    public static IReadOnlyList<string> AddStartingTags(this IEnumerable<string> tagCombination, string[]? startingTags)
    {
        // A null startingTags contributes nothing, so only the combination's own tags are
        // processed.
        return TagUtil.GetAllSingleTagsInSingleCasing([..startingTags ?? [], ..tagCombination]).ToList();
    }
}
