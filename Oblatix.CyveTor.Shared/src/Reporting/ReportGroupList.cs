namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// A group list of a timeline's report (row of the GroupList table with its items): a tag
/// combination, whose groups are the single tags in display order.
/// </summary>
public class ReportGroupList
{
    public int GroupListId { get; set; }
    public byte ReportGroupType { get; set; }
    public string KeyHash { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Color { get; set; }
    public bool IsBillable { get; set; }
    public int? CommonId { get; set; }
    public string? SourceId { get; set; }
    public long? CurrentChangeSequence { get; set; }
    public int? CurrentChangeRandomValue { get; set; }
    public Dictionary<string, object?>? Other { get; set; }

    public int[] GroupIds { get; set; } = [];

    /// <summary>The groups of GroupIds, when the reader filled them in.</summary>
    public ReportGroup[] Groups { get; set; } = [];
}
