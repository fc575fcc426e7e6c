using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// What the older clients track or skip, by process, document, website and window title.
/// </summary>
public class TrackingListsDto
{
    [XmlArrayItem("Item")] public string[]? ProcessWhitelist { get; set; }
    [XmlArrayItem("Item")] public string[]? ProcessBlacklist { get; set; }
    [XmlArrayItem("Item")] public string[]? DocumentWhitelist { get; set; }
    [XmlArrayItem("Item")] public string[]? DocumentBlacklist { get; set; }
    [XmlArrayItem("Item")] public string[]? WebsiteWhitelist { get; set; }
    [XmlArrayItem("Item")] public string[]? WebsiteBlacklist { get; set; }
    [XmlArrayItem("Item")] public string[]? TitleWhitelist { get; set; }
    [XmlArrayItem("Item")] public string[]? TitleBlacklist { get; set; }
}
