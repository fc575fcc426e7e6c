namespace Oblatix.CyveTor.Shared.Tags.Labels;

/// <summary>
/// Labels are tags starting with "$"; they mark a tag combination, e.g. as billable.
/// </summary>
public static class TagLabels
{
    public const string Prefix = "$";
    public const string Billable = "$Billable";

    public static bool IsBillable(string? tagCombination) =>
        TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination)
            .Contains(Billable, StringComparer.OrdinalIgnoreCase);
}
