/*
 * Defines the full client settings tree, with one nullable section object per settings area, plus
 * factories for the stored defaults and for converting a legacy XML deployment file.
 * CreateDefaultGlobal yields an empty tree whose only value is the override mode "forbid".
 * CreateDefaultEveryone fills server timelines, sync and screenshot options, off-the-record
 * tracking and general permissions. FromXmlDeploymentFile deserializes the XML and copies fields
 * section by section. Its private Migrate helpers map legacy tracking lists and schedules into the
 * new shapes, passing nulls through at every level.
 */
using Oblatix.CyveTor.Shared.UserSettings.Dto;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Xml;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// Every section property stays null unless a factory or caller sets it, so any reader must
/// null-check each section before use.
/// </summary>
public class ClientSettingsDto
{
    // @formatter:off

    #region Override

    public string _override { get; set; }

    #endregion

    #region Paths

    public ClientSettingsPathsDto Paths { get; set; }

    #endregion

    #region Software Updates

    public ClientSettingsAutomaticVersionCheckDto AutomaticVersionCheck { get; set; }

    #endregion

    #region General

    public ClientSettingsGeneralDto General { get; set; }

    #endregion

    #region Screenshots

    public ClientSettingsScreenshotsDto Screenshots { get; set; }

    #endregion

    #region Privacy and Notifications

    public ClientSettingsPrivacyAndNotificationsDto PrivacyAndNotifications { get; set; }

    #endregion

    #region Tracking (Tracking Filters and Tracking Schedule)

    public ClientSettingsTrackingDto Tracking { get; set; }

    #endregion

    #region Database

    public ClientSettingsDatabaseDto Database { get; set; }

    #endregion

    #region Server

    public ClientSettingsServerDto Server { get; set; }

    #endregion

    #region Scheduled Backup

    public ClientSettingsScheduledBackupDto ScheduledBackup { get; set; }

    #endregion

    #region Tagging

    public ClientSettingsTaggingDto Tagging { get; set; }

    #endregion

    #region Export

    public ClientSettingsExportDto Export { get; set; }

    #endregion

    #region Display

    public ClientSettingsDisplayDto Display { get; set; }

    #endregion

    #region Licensing

    public ClientSettingsLicensingDto Licensing { get; set; }

    #endregion

    #region Connection

    public ClientSettingsConnectionDto Connection { get; set; }

    #endregion

    #region Day View

    public ClientSettingsDayViewDto DayView { get; set; }

    #endregion

    #region Stopwatch

    public ClientSettingsStopwatchDto Stopwatch { get; set; }

    #endregion

    /// <summary>
    /// Only the override mode "forbid" is set here, and every section stays null.
    /// </summary>
    public static ClientSettingsDto CreateDefaultGlobal()
    {
        return new ClientSettingsDto
        {
            _override = "forbid",
        };
    }

    public static ClientSettingsDto CreateDefaultEveryone()
    {
        var dto = new ClientSettingsDto();

        // Seven timelines are listed. Only Tags has Home "server"; the others keep a null Home.
        // SyncInterval is 300, and overriding timelines and screenshot publishing is marked
        // "allow".
        dto.Server = new ClientSettingsServerDto
        {
            Timelines = new ClientSettingsServerTimelineDto[]
            {
                new ClientSettingsServerTimelineDto { Home = "server", SchemaName = "CyveTor/Tags" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/AutoTags" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/ComputerUsage" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Applications" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Documents" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/PhoneCalls" },
                new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Locations" },
            },
            PublishScreenshots = true,
            SyncInterval = 300,
            BlurScreenshots = false,

            _overrideTimelines = "allow",
            _overridePublishScreenshots = "allow",
        };

        dto.Tracking = new ClientSettingsTrackingDto
        {
            AllowOffTheRecord = true,
        };

        dto.General = new ClientSettingsGeneralDto
        {
            AllowEditSettings = true,
            AllowExit = true,
        };

        return dto;
    }

    /// <summary>
    /// Returns null only for null input. Otherwise the result is built from whatever the
    /// deserialized settings contain.
    /// </summary>
    public static ClientSettingsDto FromXmlDeploymentFile(string xmlDeploymentFileContent)
    {
        if (xmlDeploymentFileContent == null)
        {
            return null;
        }

        // Deserializes the legacy XML into CyveTorSettings; malformed content fails inside the
        // deserializer, not here.
        var cyveTorSettingsDeserializer = new MemoryXmlSerializer<CyveTorSettings>();
        var cyveTorSettings = cyveTorSettingsDeserializer.Deserialize(xmlDeploymentFileContent);

        // Every section except Server is created even when its legacy source is absent, leaving
        // null fields inside. ShowTrayIcon falls back to true when there is no tray icon element.
        // Server is null without a legacy server; otherwise it is built from the first legacy
        // server and the publisher interval.
        var dto = new ClientSettingsDto
        {
            // Software Updates
            AutomaticVersionCheck = new ClientSettingsAutomaticVersionCheckDto
            {
                Enabled = cyveTorSettings.Upgrade?.Check,
            },

            // Database
            Database = new ClientSettingsDatabaseDto
            {
                ForcedPassword = cyveTorSettings.Password?.Value,
            },

            // General
            General = new ClientSettingsGeneralDto
            {
                AllowEditSettings = cyveTorSettings.UserSettings?.AllowEdit,
                AllowExit = cyveTorSettings.UserSettings?.AllowExit,
            },

            // Paths
            Paths = new ClientSettingsPathsDto
            {
                DataDir = cyveTorSettings.DataDirectory?.Path,
            },

            // Privacy and Notifications
            PrivacyAndNotifications = new ClientSettingsPrivacyAndNotificationsDto
            {
                ComingFromAwayNotification = cyveTorSettings.UserSettings?.ComingFromAwayNotification,
                ShowTrayIcon = cyveTorSettings.TrayIcon?.Show ?? true,
            },

            // Tracking
            Tracking = new ClientSettingsTrackingDto
            {
                AllowOffTheRecord = cyveTorSettings.UserSettings?.AllowOffTheRecord,
                AwayWhenInactiveFor = cyveTorSettings.UserSettings?.AwayWhenInactiveFor,
                TrackingLists = MigrateTrackingList(cyveTorSettings.UserSettings?.TrackingLists),
                Schedule = MigrateTrackingSchedule(cyveTorSettings.UserSettings?.TrackingSchedule),
                TrackPrivateBrowsing = cyveTorSettings.UserSettings?.TrackPrivateBrowsing,
            },

            // Screenshots
            Screenshots = new ClientSettingsScreenshotsDto
            {
                Enabled = cyveTorSettings.UserSettings?.EnableScreenshots,
            },

            // Server
            Server = cyveTorSettings.Servers?.FirstOrDefault() != null ?
                ClientSettingsServerDto.CreateServerDtoFromLegacy(
                    cyveTorSettings.Servers?.FirstOrDefault(),
                    cyveTorSettings.TimelinePublisher?.PublishInterval)
                : null,
        };

        return dto;
    }


    /// <summary>
    /// Maps the eight process, document, website and title lists one to one. Null input yields
    /// null.
    /// </summary>
    private static ClientSettingsTrackingTrackingListDto MigrateTrackingList(TrackingListsDto a)
    {
        if (a != null)
        {
            return new ClientSettingsTrackingTrackingListDto
            {
                ProcessWhitelist = a.ProcessWhitelist,
                ProcessBlacklist = a.ProcessBlacklist,
                DocumentWhitelist = a.DocumentWhitelist,
                DocumentBlacklist = a.DocumentBlacklist,
                WebsiteWhitelist = a.WebsiteWhitelist,
                WebsiteBlacklist = a.WebsiteBlacklist,
                TitleWhitelist = a.TitleWhitelist,
                TitleBlacklist = a.TitleBlacklist,
            };
        }

        return null;
    }

    /// <summary>
    /// A null schedule gives null. A schedule without ScheduledDays gives a DTO whose Days is null,
    /// not an empty array.
    /// </summary>
    private static ClientSettingsTrackingScheduleDto MigrateTrackingSchedule(LegacyTrackingScheduleDto a)
    {
        if (a != null)
        {
            return new ClientSettingsTrackingScheduleDto
            {
                Days = a?.ScheduledDays?.Select(MigrateTrackingScheduleDay).ToArray(),
            };
        }

        return null;
    }

    /// <summary>
    /// Null entries in the legacy day array map to null entries, so Days may contain nulls.
    /// TrackingEnabled is null when the legacy day has none.
    /// </summary>
    private static ClientSettingsTrackingScheduleDayDto MigrateTrackingScheduleDay(LegacyDay a)
    {
        if (a != null)
        {
            return new ClientSettingsTrackingScheduleDayDto
            {
                DayOfWeek = a.DayOfWeek,
                TrackingEnabled = a.TrackingEnabled?.Select(MigrateTrackingScheduledDayTrackingEnabled).ToArray(),
            };
        }

        return null;
    }

    /// <summary>
    /// From becomes StartTimeOfDay and To becomes EndTimeOfDay with no conversion. A null range
    /// stays null.
    /// </summary>
    private static ClientSettingsTrackingScheduleDayTrackingEnabledDto MigrateTrackingScheduledDayTrackingEnabled(LegacyTrackingEnabledDto a)
    {
        if (a != null)
        {
            return new ClientSettingsTrackingScheduleDayTrackingEnabledDto
            {
                StartTimeOfDay = a.From,
                EndTimeOfDay = a.To,
            };
        }

        return null;
    }
}
