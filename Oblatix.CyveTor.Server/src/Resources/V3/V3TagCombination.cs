/*
 * Record carrying a combination's display key, its notes and an optional approval flag.
 */
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Resources.V3;

public record V3TagCombination(string Tags, string Notes, bool? IsApproved)
{
    public static V3TagCombination CreateDto(TagCombination tagCombination, bool? isApproved)
    {
        // `Tags` is not the raw tags; it holds the key returned by `TagUtil.GetDisplayKey`.
        return new(TagUtil.GetDisplayKey(tagCombination.Tags), tagCombination.Notes, isApproved);
    }
}
