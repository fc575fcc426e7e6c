using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;

public static class TagCombinationListHelper
{
    /// <summary>
    /// When appending tags is allowed, every combination gets the tag "*" at its end, which lets
    /// users add more specific tags after it; user and team names and separators stay as they are.
    /// </summary>
    public static string[] ApplyAllowAppendSettings(string[] tagCombinations, bool allowAppendTags)
    {
        if (!allowAppendTags)
            return tagCombinations;

        return tagCombinations
            .Select(c => string.IsNullOrWhiteSpace(c) || c.StartsWith('@') ||
                         TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(c).LastOrDefault() == ApprovedTag.AppendWildcard
                ? c
                : c + TagUtil.Separator + ApprovedTag.AppendWildcard)
            .ToArray();
    }
}
