using Oblatix.CyveTor.Shared.Tags.Labels;

namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// Tags and tag combinations. A tag combination is its tags joined by ", ", from the most general
/// to the most specific, e.g. "Customer A, Project X, Design". Tags are trimmed, their inner
/// whitespace is collapsed, and the same tag in other casing counts once. Labels (tags starting
/// with "$", such as <see cref="TagLabels.Billable"/>) mark a combination and are not part of
/// its displayed name.
/// </summary>
public static class TagUtil
{
    public const string Separator = ", ";
    public const int MaxTagLength = 250;

    /// <summary>
    /// The tags of a combination, normalized, with empty ones and repeats (in any casing) left out.
    /// </summary>
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string? tagCombination)
    {
        return string.IsNullOrWhiteSpace(tagCombination)
            ? []
            : GetAllSingleTagsInSingleCasing(tagCombination.Split(','));
    }

    public static string[] GetAllSingleTagsInSingleCasing(IEnumerable<string?> tags)
    {
        return tags
            .Select(NormalizeTag)
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static string GetDisplayKey(this IEnumerable<string> tags) => string.Join(Separator, tags);

    /// <summary>
    /// The normalized form of a combination written by a person, e.g. " a,b ,, c" gives "a, b, c".
    /// </summary>
    public static string GetTagCombinationDisplayKeyFromName(this string? name) =>
        GetAllSingleTagsInSingleCasingFromTagCombination(name).GetDisplayKey();

    public static bool IsLabel(string tag) => tag.StartsWith(TagLabels.Prefix, StringComparison.Ordinal) && tag.Length > 1;

    public static string[] GetLabels(this IEnumerable<string> tags) => tags.Where(IsLabel).ToArray();

    public static string[] GetDisplayKeyWithoutLabels(this IEnumerable<string> tags) => tags.Where(t => !IsLabel(t)).ToArray();

    public static string[] GetDisplayNameWithoutLabels(this IEnumerable<string> tags) => GetDisplayKeyWithoutLabels(tags);

    public static string GetDisplayName(IEnumerable<string> tags) => GetDisplayKeyWithoutLabels(tags).GetDisplayKey();

    /// <summary>
    /// The combination as shown to people: its tags without labels.
    /// </summary>
    public static string GetTagCombinationDisplayName(string? tagCombination) =>
        GetDisplayName(GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));

    public static string GetLabelStringRepresentation(this IEnumerable<string> labels) => string.Join(Separator, labels);

    /// <summary>
    /// A tag is valid when it has text, no comma or line break, and at most MaxTagLength characters.
    /// </summary>
    public static bool IsValidTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return false;
        var normalized = NormalizeTag(tag);
        return normalized.Length is > 0 and <= MaxTagLength && !normalized.Contains(',') &&
               !tag.Contains('\n') && !tag.Contains('\r');
    }

    /// <summary>
    /// Strict: every comma-separated part must be a valid tag (no empty parts), with at least one
    /// tag that is not a label, and no tag repeated.
    /// </summary>
    public static bool IsValidTagCombinationStrict(string? tagCombination)
    {
        if (string.IsNullOrWhiteSpace(tagCombination))
            return false;
        var parts = tagCombination.Split(',');
        if (!parts.All(IsValidTag))
            return false;
        var tags = parts.Select(NormalizeTag).ToArray();
        return tags.Any(t => !IsLabel(t)) && tags.Distinct(StringComparer.OrdinalIgnoreCase).Count() == tags.Length;
    }

    /// <summary>
    /// The color of a tag combination: its own color, or else the color of its most specific tag
    /// that has one and is not skipped; null when none has one.
    /// </summary>
    public static string? GetColor<TGroup>(string? groupListColor, IEnumerable<TGroup> groups,
        Func<TGroup, string?> getColor, Func<TGroup, bool> getSkipColor)
    {
        if (!string.IsNullOrEmpty(groupListColor))
            return groupListColor.TrimStart('#');
        return groups.Reverse()
            .Where(g => !getSkipColor(g))
            .Select(getColor)
            .FirstOrDefault(c => !string.IsNullOrEmpty(c))
            ?.TrimStart('#');
    }

    private static string NormalizeTag(string? tag) =>
        string.Join(' ', (tag ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
