/*
 * Forms the tracking settings tree. The record ClientSettingsTrackingDto gathers window-title
 * tracking, allow and block lists, a weekly schedule, inactivity and activity thresholds and
 * screenshot options. The nested classes hold the lists, the per-day time windows and the
 * screenshot capture settings, and most scalars are nullable.
 */
using System;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    /// <summary>
    /// As a record, it gets value equality over its properties, unlike the sibling classes.
    /// Properties that hold class instances still compare by reference.
    /// </summary>
    public record ClientSettingsTrackingDto
    {
        public bool? TrackWindowTitles { get; set; }
        public ClientSettingsTrackingTrackingListDto TrackingLists { get; set; }
        public ClientSettingsTrackingScheduleDto Schedule { get; set; }
        public bool? AllowOffTheRecord { get; set; }
        public bool? TrackPrivateBrowsing { get; set; }
        public int? AwayWhenInactiveFor { get; set; }
        public bool? TreatSoundAsActive { get; set; }
        public bool? TreatMicrophoneAsActive { get; set; }
        public bool? ObserveApplicationPreventingSleep { get; set; }
        public int? MinActivityDuration { get; set; }
        public bool? TrackFavicons { get; set; }
        public ClientSettingsTrackingScreenshotsDto Screenshots { get; set; }
        public bool? ShowOvernightInactivity { get; set; }
        public bool? ShowAwayViewAlwaysAfterUnlock { get; set; }

        public bool? AllowDeleteTrackedDataAndScreenshots { get; set; }
    }

    /// <summary>
    /// Paired allow and block string lists for processes, documents, websites and window titles.
    /// </summary>
    public class ClientSettingsTrackingTrackingListDto
    {
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
        public string[] DocumentWhitelist { get; set; }
        public string[] DocumentBlacklist { get; set; }
        public string[] WebsiteWhitelist { get; set; }
        public string[] WebsiteBlacklist { get; set; }
        public string[] TitleWhitelist { get; set; }
        public string[] TitleBlacklist { get; set; }
    }

    public class ClientSettingsTrackingScheduleDto
    {
        /// <summary>
        /// Days is a public field rather than a property, so serializers that read only properties
        /// skip it.
        /// </summary>
        public ClientSettingsTrackingScheduleDayDto[] Days;
    }

    public class ClientSettingsTrackingScheduleDayDto
    {
        /// <summary>
        /// Each day has a non-nullable int DayOfWeek and its own list of tracking windows.
        /// </summary>
        public int DayOfWeek { get; set; }
        public ClientSettingsTrackingScheduleDayTrackingEnabledDto[] TrackingEnabled { get; set; }
    }

    public class ClientSettingsTrackingScheduleDayTrackingEnabledDto
    {
        /// <summary>
        /// Start and end times are stored as strings, not as TimeSpan like the backup time of day.
        /// </summary>
        public string StartTimeOfDay { get; set; }
        public string EndTimeOfDay { get; set; }
    }

    public class ClientSettingsTrackingScreenshotsDto
    {
        public ClientSettingsTrackingScreenshotsSettingsDto Settings { get; set; }
    }

    /// <summary>
    /// Screenshot capture settings: mode, image format, quality, resolution scale, interval and
    /// process allow and block lists.
    /// </summary>
    public class ClientSettingsTrackingScreenshotsSettingsDto
    {
        public ClientSettingsScreenCaptureMode? CaptureMode { get; set; }
        public ClientSettingsScreenshotsImageFormat? Format { get; set; }
        public int? Quality { get; set; }
        public int? ResolutionScale { get; set; }
        public int? Interval { get; set; }
        public bool? DoNotObserveApplicationChange { get; set; }
        public bool? TooltipDisplay { get; set; }
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
    }
}
