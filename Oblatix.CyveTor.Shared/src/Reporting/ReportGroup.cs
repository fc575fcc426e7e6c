using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// A group of a timeline's report (row of the Group table): an application, document, web site,
/// tag and so on, with its display data. CommonId links it to the same group in other reports.
/// </summary>
public class ReportGroup
{
    public int GroupId { get; set; }
    public byte ReportGroupType { get; set; }
    public string KeyHash { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Name { get; set; }
    private string? _color;

    /// <summary>The group's colour as rrggbb: the one it was given, or else one picked from its key.</summary>
    public string? Color { get => _color ?? Key.GetRandomColor().ToRgbString(); set => _color = value?.TrimStart('#'); }
    public bool SkipColor { get; set; }
    public byte[]? Icon16 { get; set; }
    public byte[]? Icon32 { get; set; }
    public int? FolderId { get; set; }
    public string? GroupType { get; set; }
    public bool IsBillable { get; set; }
    public int? CommonId { get; set; }
    public string? SourceId { get; set; }
    public long? CurrentChangeSequence { get; set; }
    public int? CurrentChangeRandomValue { get; set; }
    public Dictionary<string, object?>? Other { get; set; }

    /// <summary>A short hash of the 16-pixel icon, for icon URLs; null without an icon.</summary>
    public string? IconHash => Icon16 is { Length: > 0 } ? ReportIcons.GetHash(Icon16) : null;
}
