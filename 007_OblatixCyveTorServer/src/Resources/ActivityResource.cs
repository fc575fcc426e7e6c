namespace Oblatix.CyveTor.Server.Resources;

/// <summary>
/// An activity as a legacy (V2) device knows it: ids are the device's source ids, and its
/// schema's own values are in TextData (XML).
/// </summary>
public partial class ActivityResource
{
    public string ActivityId { get; set; } = null!;
    public string? DisplayName { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool IsActive { get; set; } = true;
    public string? TextData { get; set; }
}
