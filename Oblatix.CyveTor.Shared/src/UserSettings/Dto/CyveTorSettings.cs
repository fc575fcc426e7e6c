using System.Xml.Serialization;
using Oblatix.CyveTor.Shared.Xml;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// The older XML deployment file of the desktop clients (root element "CyveTorSettings"); every
/// section is optional.
/// </summary>
[XmlRoot("CyveTorSettings")]
public class CyveTorSettings
{
    public UpgradeSettings? Upgrade { get; set; }

    public PasswordSettings? Password { get; set; }

    public LegacyUserSettings? UserSettings { get; set; }

    public DataDirectorySettings? DataDirectory { get; set; }

    public TrayIconSettings? TrayIcon { get; set; }

    [XmlArrayItem("Server")]
    public CyveTorSettingsServer[]? Servers { get; set; }

    public TimelinePublisherSettings? TimelinePublisher { get; set; }

    public class UpgradeSettings
    {
        public bool? Check { get; set; }
    }

    public class PasswordSettings
    {
        public string? Value { get; set; }
    }

    public class DataDirectorySettings
    {
        public string? Path { get; set; }
    }

    public class TrayIconSettings
    {
        public bool? Show { get; set; }
    }

    public class TimelinePublisherSettings
    {
        public int? PublishInterval { get; set; }
    }

    public class LegacyUserSettings
    {
        public bool? AllowEdit { get; set; }

        public bool? AllowExit { get; set; }

        public bool? ComingFromAwayNotification { get; set; }

        public bool? AllowOffTheRecord { get; set; }

        public int? AwayWhenInactiveFor { get; set; }

        public TrackingListsDto? TrackingLists { get; set; }

        public LegacyTrackingScheduleDto? TrackingSchedule { get; set; }

        public bool? TrackPrivateBrowsing { get; set; }

        public bool? EnableScreenshots { get; set; }
    }
}
