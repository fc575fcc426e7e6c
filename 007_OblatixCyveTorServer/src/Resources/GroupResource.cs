namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// A group (e.g. an application or a tag) as a legacy (V2) device knows it.
/// </summary>
public partial class GroupResource
{
    public string GroupId { get; set; } = null!;
    public string? DisplayName { get; set; }
    public string? DisplayKey { get; set; }
    public string? Color { get; set; }
    public bool? SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? TextData { get; set; }
}
