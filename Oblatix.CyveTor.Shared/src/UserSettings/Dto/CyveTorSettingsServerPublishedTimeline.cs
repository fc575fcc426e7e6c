namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// A timeline a client published to a server: its schema name and home.
/// </summary>
public class CyveTorSettingsServerPublishedTimeline
{
    public string? TimelineType { get; set; }

    public string? TimelineHome { get; set; }
}
