/*
 * The data shown for one timeline on the user's timelines settings page, including flags for
 * whether it may be deleted or merged.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string Username { get; set; } = null!;
    public string TimelineKey { get; set; } = null!;
    /// <summary>
    /// These nullable properties start as null even though they are initialized with null!.
    /// </summary>
    public string? SchemaName { get; set; } = null!;
    public string? DisplayName { get; set; } = null!;
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string? Version { get; set; }
    public string? DeviceDisplayName { get; set; }
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
