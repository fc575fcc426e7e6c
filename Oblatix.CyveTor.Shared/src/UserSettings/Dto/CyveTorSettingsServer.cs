using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// A server the older clients published to, in the XML deployment file.
/// </summary>
public class CyveTorSettingsServer
{
    public string? Url { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public bool PublishScreenshots { get; set; }

    [XmlArrayItem("Timeline")]
    public CyveTorSettingsServerPublishedTimeline[]? PublishedTimelines { get; set; }
}
