namespace Oblatix.CyveTor.Shared.Tags.Validation;

/// <summary>
/// Answers whether a user may tag with a set of tags. With no approved combinations every set
/// is approved (no list means no limit). Otherwise the set's tags (labels apart) must equal an
/// approved combination's tags, or begin with them when that combination allows appending, and
/// every label of the set must be one of that combination's labels.
/// </summary>
public class ApprovedTagsContainer
{
    private readonly ApprovedTag[] _approvedTags;
    private readonly StringComparer _comparer;

    private ApprovedTagsContainer(ApprovedTag[] approvedTags, bool caseSensitive)
    {
        _approvedTags = approvedTags;
        _comparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    }

    public static ApprovedTagsContainer Build(ApprovedTag[] approvedTags, bool caseSensitive) => new(approvedTags, caseSensitive);

    public bool IsApproved(IEnumerable<string> tags)
    {
        if (_approvedTags.Length == 0)
            return true;

        var all = TagUtil.GetAllSingleTagsInSingleCasing(tags);
        var plain = all.GetDisplayKeyWithoutLabels();
        var labels = all.GetLabels();
        if (plain.Length == 0)
            return false;

        return _approvedTags.Any(a =>
            (a.AllowAppend ? plain.Length >= a.Tags.Length : plain.Length == a.Tags.Length) &&
            a.Tags.Select((t, i) => _comparer.Equals(t, plain[i])).All(x => x) &&
            labels.All(l => a.Labels.Contains(l, _comparer)));
    }
}
