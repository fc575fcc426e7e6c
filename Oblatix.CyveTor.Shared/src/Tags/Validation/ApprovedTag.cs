namespace Oblatix.CyveTor.Shared.Tags.Validation;

/// <summary>
/// One combination of an allowed tag list, as a rule: its tags (labels apart), its labels, and
/// whether more tags may be appended (the combination ends with the tag "*").
/// </summary>
public class ApprovedTag
{
    public const string AppendWildcard = "*";

    public string[] Tags { get; }
    public string[] Labels { get; }
    public bool AllowAppend { get; }

    private ApprovedTag(string[] tags, string[] labels, bool allowAppend)
    {
        Tags = tags;
        Labels = labels;
        AllowAppend = allowAppend;
    }

    /// <summary>
    /// Null for an entry that is no combination (empty, or a user or team name of a user list).
    /// </summary>
    public static ApprovedTag? Parse(string? tagCombination)
    {
        if (string.IsNullOrWhiteSpace(tagCombination) || tagCombination.TrimStart().StartsWith('@'))
            return null;
        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination);
        var allowAppend = tags.Length > 0 && tags[^1] == AppendWildcard;
        if (allowAppend)
            tags = tags[..^1];
        var plainTags = tags.GetDisplayKeyWithoutLabels();
        if (plainTags.Length == 0 && !allowAppend)
            return null;
        return new ApprovedTag(plainTags, tags.GetLabels(), allowAppend);
    }
}
