namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A group shared by all reports (row of the CommonGroup table): the same application, web site
/// or tag in every timeline has one common id.
/// </summary>
public class CommonGroup
{
    public int CommonId { get; set; }
    public ReportGroupType ReportGroupType { get; set; }
    public string KeyHash { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Color { get; set; }
    public string? GroupType { get; set; }
    public byte[]? Icon16 { get; set; }
    public byte[]? Icon32 { get; set; }
    public bool IsBillable { get; set; }

    public string? IconHash => Icon16 is { Length: > 0 } ? ReportIcons.GetHash(Icon16) : null;
}

/// <summary>
/// A group list shared by all reports (row of the CommonGroupList table), such as a tag
/// combination.
/// </summary>
public class CommonGroupList
{
    public int CommonId { get; set; }
    public ReportGroupType ReportGroupType { get; set; }
    public string KeyHash { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Color { get; set; }
    public bool IsBillable { get; set; }
}
