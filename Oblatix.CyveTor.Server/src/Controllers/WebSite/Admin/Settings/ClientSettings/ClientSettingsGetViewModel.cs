/*
 * Builds the admin page's read model of one stored client-settings profile from its JSON content.
 * Most settings come as a value plus an ...Override flag. An absent value falls back to false, 0
 * or the enum default, except every Allow... field, which defaults to true. CreateFromResult
 * deserializes the content, applies ClientSettingsTransformer.TransformBackJson and then maps
 * section by section. GetTagConflictStrategy turns the parsed tag mode into the page's strategy
 * enum.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.DayViewSettings;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Users;
using System;
using static Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings.ClientSettingsThemeHelper;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public class ClientSettingsGetViewModel
{
    /// <summary>
    /// Enabled, Guid and Name copy the profile's Enabled, Id and Name, and Users holds usernames
    /// for its user ids.
    /// </summary>
    public bool Enabled;
    public string Guid = null!;
    public string Name = null!;
    /// <summary>
    /// Ids missing from the lookup dictionary are dropped, and when the profile has no id list this
    /// field stays null.
    /// </summary>
    public string[] Users = null!;
    public bool ManageClientSettings;

    /// <summary>
    /// Both UserCanChange... flags are true only when the server section's matching _override...
    /// string equals "allow" exactly; null or any other value gives false.
    /// </summary>
    public bool UserCanChangePublishSettings;
    /// <summary>
    /// Each Publish...Timeline flag, PublishLocations and PublishPhoneCalls is true when the server
    /// section's Timelines list has an entry with that schema name; a missing list gives false.
    /// </summary>
    public bool PublishTagTimeline;
    public bool PublishAutoTagTimeline;
    public bool PublishComputerUsageTimeline;
    public bool PublishApplicationsTimeline;
    public bool PublishDocumentsTimeline;
    public bool PublishScreenshotsOverride;
    public bool PublishScreenshots;
    public bool UserCanChangePublishScreenshotsSetting;
    public bool BlurScreenshots;
    public bool PublishPhoneCalls;
    public bool PublishLocations;
    /// <summary>
    /// Taken from the server section's SyncInterval, and 0 when absent.
    /// </summary>
    public int PublishInterval;
    public bool AllowSyncPause;
    public bool AllowDeleteTrackedDataAndScreenshots;
    public bool AllowUserSettingsEdit;
    public bool AllowUserOffTheRecord;
    public bool AllowExit;
    /// <summary>
    /// Pairs with TrackAwayWithIdleTimeOverride further down, which is true when the tracking
    /// section stores AwayWhenInactiveFor.
    /// </summary>
    public int AwayWhenInactiveFor;
    public bool ShowAwayView;
    public bool ShowAwayViewOverride;
    public bool EnableScreenshots;
    public bool EnableScreenshotsOverride;

    /// <summary>
    /// Nullable, unlike the other flags, so it keeps the profile's value as is; null means not
    /// stored, and TrackPrivateBrowsingOverride is its non-null test.
    /// </summary>
    public bool? TrackPrivateBrowsing;
    public bool TrackPrivateBrowsingOverride;

    /// <summary>
    /// Copied from the tracking section without a fallback, so it is null when the profile stores
    /// no schedule.
    /// </summary>
    public ClientSettingsTrackingScheduleDto TrackingSchedule = null!;

    /// <summary>
    /// Each tracking-kind override is true when either that kind's whitelist or its blacklist is
    /// present. The lists themselves come whole in TrackingLists, which is null when the tracking
    /// section has none.
    /// </summary>
    public bool ApplicationTrackingOverride;
    public bool WebsiteTrackingOverride;
    public bool DocumentTrackingOverride;
    public bool TitleTrackingOverride;
    public ClientSettingsTrackingTrackingListDto TrackingLists = null!;

    public bool CheckForNewVersion;
    public bool CheckForNewVersionOverride;

    /// <summary>
    /// Keyed on the database section existing, not on ForcedPassword. A section without a password
    /// therefore still reads as overridden, with Password null.
    /// </summary>
    public bool PasswordOverride;
    public string? Password;

    public bool ShowTrayIconOverride;
    public bool ShowTrayIcon;

    public bool KeepUiRunningWhenClosed;
    public bool KeepUiRunningWhenClosedOverride;

    public bool AlwaysRunMinimized;
    public bool AlwaysRunMinimizedOverride;

    public bool StartWhenWindowsStarts;
    public bool StartWhenWindowsStartsOverride;

    public bool ProcessMonitorEnabled;
    public bool ProcessMonitorEnabledOverride;

    public DayOfWeek FirstDayOfWeek;
    public bool FirstDayOfWeekOverride;

    public int DayStartShift;
    public bool DayStartShiftOverride;

    public bool TrackAwayWithIdleTimeOverride;

    /// <summary>
    /// TreatSoundAsActive, TreatMicrophoneAsActive and ObserveApplicationPreventingSleep have no
    /// override flag, and an absent value reads as false.
    /// </summary>
    public bool TreatSoundAsActive;

    public bool TreatMicrophoneAsActive;

    public bool ObserveApplicationPreventingSleep;

    public bool TrackWindowTitles;
    public bool TrackWindowTitlesOverride;

    public int MinActivityDuration;
    public bool MinActivityDurationOverride;

    public bool TrackFavicons;
    public bool TrackFaviconsOverride;

    public bool ShowAwayViewIfStopwatchIsRunning;
    public bool ShowAwayViewIfStopwatchIsRunningOverride;

    public bool ShowAwayViewAlwaysAfterUnlock;
    public bool ShowAwayViewAlwaysAfterUnlockOverride;

    public bool LoginRequired;
    public bool LoginRequiredOverride;

    public int ReminderInterval;
    public bool ReminderIntervalOverride;

    public TrackOnClose TrackOnClose;
    public bool TrackOnCloseOverride;

    public LockOnClose LockOnClose;
    public bool LockOnCloseOverride;

    public bool TooltipDisplay;
    public bool TooltipDisplayOverride;

    /// <summary>
    /// The capture fields from here to DoNotObserveApplicationChange come from
    /// tracking.Screenshots.Settings, which falls back to an empty DTO when either level is
    /// missing.
    /// </summary>
    public ClientSettingsScreenCaptureMode CaptureMode;
    public bool CaptureModeOverride;

    public int Interval;
    public bool IntervalOverride;

    public ClientSettingsScreenshotsImageFormat Format;
    public bool FormatOverride;

    public int ResolutionScale;
    public bool ResolutionScaleOverride;

    public int Quality;
    public bool QualityOverride;

    public bool DoNotObserveApplicationChange;
    public bool DoNotObserveApplicationChangeOverride;

    /// <summary>
    /// MaxEnvironmentDirSize, ScreenshotsDir and KeepDays come from the top-level Screenshots
    /// section instead.
    /// </summary>
    public int MaxEnvironmentDirSize;
    public bool MaxEnvironmentDirSizeOverride;

    public string? ScreenshotsDir;
    public bool ScreenshotsDirOverride;

    public int KeepDays;
    public bool KeepDaysOverride;

    public bool ScreenshotsTrackingOverride;
    /// <summary>
    /// Always a new object holding the two process lists, even when both are null;
    /// ScreenshotsTrackingOverride tells whether either one was stored.
    /// </summary>
    public ScreenshotTrackingLists ScreenshotList;

    public bool EnableBackup;
    public bool EnableBackupOverride;

    /// <summary>
    /// One stored TimeOfDay feeds two fields. With no DayOfWeek the backup counts as daily and the
    /// time goes to TimeOfDay; otherwise it goes to TimeOfWeek, and the other field stays
    /// TimeSpan.Zero. For example, DayOfWeek 2 at 09:00 gives DailyBackup false, TimeOfDay 00:00
    /// and TimeOfWeek 09:00.
    /// </summary>
    public bool DailyBackup;
    public int? DayOfWeek;
    public TimeSpan TimeOfDay;
    public TimeSpan TimeOfWeek;
    /// <summary>
    /// Keyed on a stored time being present, not on DayOfWeek.
    /// </summary>
    public bool BackupScheduleOverride;

    public string FileName;
    public bool FileNameOverride;

    public string Folder;
    public bool FolderOverride;

    /// <summary>
    /// The two feature flags compare the stored feature names with the BackupFeature member names.
    /// No list gives false for both flags and for BackupFeatureOverride.
    /// </summary>
    public bool BackupFeatureOverride;

    public bool ReportsDatabaseFeatureEnabled;

    public bool ScreenshotsFeatureEnabled;

    /// <summary>
    /// KeepCountAll is true only for a stored 0. Null gives override false, count 0 and all false.
    /// A stored 0 gives override true, count 0 and all true. A stored 5 gives true, 5 and false.
    /// </summary>
    public bool KeepCountOverride;
    public int KeepCount;
    public bool KeepCountAll;

    public ExportDateTimeFormat ExportDateTimeFormat;
    public bool ExportDateTimeFormatOverride;

    public TimeSpanFormat DaySummaryTimeSpanFormat;
    public bool DaySummaryTimeSpanFormatOverride;

    public TimeSpanFormat StatisticsTimeSpanFormat;
    public bool StatisticsTimeSpanFormatOverride;

    public bool ShowOvernightInactivityOverride;
    public bool ShowOvernightInactivity;

    public bool SnapPeriodOverride;
    public int SnapPeriod;

    /// <summary>
    /// ThemeOverride tests display.Theme, while ThemeName is built from display.ThemeName through
    /// FormatThemeSettingFromThemeName, so a missing or unknown name reads as "default".
    /// </summary>
    public bool ThemeOverride;
    public string ThemeName;

    public bool RememberZoomRangeOverride;
    public bool RememberZoomRange;

    /// <summary>
    /// The override is true when the connection section has a proxy at all, and Enable is true when
    /// that proxy has a username. The username and password are copied from the proxy DTO and are
    /// null without a proxy.
    /// </summary>
    public bool ProxyAuthenticationOverride;
    public bool ProxyAuthenticationEnable;
    public string ProxyAuthenticationUsername;
    public string ProxyAuthenticationPassword;

    public bool ShowNotesOnSummaryOverride;
    public bool ShowNotesOnSummary;

    public bool StopStopwatchOnAppExitOverride;
    public bool StopStopwatchOnAppExit;

    /// <summary>
    /// DefaultBillable is true when the default label list contains the Billable label. Its
    /// override only checks that a list exists, so an empty list gives override true and value
    /// false.
    /// </summary>
    public bool DefaultBillableOverride;
    public bool DefaultBillable;

    public bool RecentTagsCountOverride;
    public int RecentTagsCount;

    public bool ShowNotesOnRecentTagsOverride;
    public bool ShowNotesOnRecentTags;

    /// <summary>
    /// The override is also forced on when the tagging section's _overrideTagConflictStrategy
    /// equals "forbid", even when no strategy is stored.
    /// </summary>
    public bool TagConflictStrategyOverride;
    public TagConflictStrategy TagConflictStrategy;
    /// <summary>
    /// Passed straight through from the caller of CreateFromResult.
    /// </summary>
    public string? DiagnosticsSettings;

    /// <summary>
    /// The page's view of a stored profile: the reverse of ClientSettingsController.Post. A setting
    /// is overridden when the profile holds a value for it; secrets come back hidden.
    /// </summary>
    public static ClientSettingsGetViewModel CreateFromResult(ClientSettingsProfile profile,
        IReadOnlyDictionary<int, ServerUser> usersByUserIds, string? diagnosticsSettings)
    {
        // Content that deserializes to null, such as the JSON literal null, becomes an empty DTO.
        // TransformBackJson runs on it before any section is read, so the mapping below sees its
        // result.
        var s = JsonConvert.DeserializeObject<ClientSettingsDto>(profile.Content) ?? new ClientSettingsDto();
        ClientSettingsTransformer.TransformBackJson(s, true);

        // Each section falls back to an empty DTO so later reads need no null checks; lists and
        // proxy get no fallback and are read with ?. below.
        var general = s.General ?? new ClientSettingsGeneralDto();
        var tracking = s.Tracking ?? new ClientSettingsTrackingDto();
        var lists = tracking.TrackingLists;
        var screenshotSettings = tracking.Screenshots?.Settings ?? new ClientSettingsTrackingScreenshotsSettingsDto();
        var privacy = s.PrivacyAndNotifications ?? new ClientSettingsPrivacyAndNotificationsDto();
        var screenshots = s.Screenshots ?? new ClientSettingsScreenshotsDto();
        var display = s.Display ?? new ClientSettingsDisplayDto();
        var tagging = s.Tagging ?? new ClientSettingsTaggingDto();
        var backup = s.ScheduledBackup ?? new ClientSettingsScheduledBackupDto();
        var server = s.Server ?? new ClientSettingsServerDto();
        var proxy = s.Connection?.Proxy;
        // The == true comparison turns the null that a missing Timelines list yields into false.
        bool Publishes(string schemaName) => server.Timelines?.Any(t => t.SchemaName == schemaName) == true;
        var dailyBackup = backup.DayOfWeek == null;

        // Unstored values fall to false, 0 or the enum default. Here Enum.TryParse is
        // case-sensitive and also accepts numeric strings, and a failed parse passes null, so the
        // strategy becomes Ask.
        return new ClientSettingsGetViewModel
        {
            Enabled = profile.Enabled,
            Guid = profile.Id,
            Name = profile.Name,
            Users = profile.UserIds?.Where(usersByUserIds.ContainsKey).Select(id => usersByUserIds[id].Username).ToArray()!,

            UserCanChangePublishSettings = server._overrideTimelines == "allow",
            PublishTagTimeline = Publishes("CyveTor/Tags"),
            PublishAutoTagTimeline = Publishes("CyveTor/AutoTags"),
            PublishComputerUsageTimeline = Publishes("CyveTor/ComputerUsage"),
            PublishApplicationsTimeline = Publishes("CyveTor/Applications"),
            PublishDocumentsTimeline = Publishes("CyveTor/Documents"),
            PublishLocations = Publishes("CyveTor/Locations"),
            PublishPhoneCalls = Publishes("CyveTor/PhoneCalls"),
            PublishScreenshots = server.PublishScreenshots ?? false,
            UserCanChangePublishScreenshotsSetting = server._overridePublishScreenshots == "allow",
            BlurScreenshots = server.BlurScreenshots ?? false,
            PublishInterval = server.SyncInterval ?? 0,
            AllowSyncPause = server.AllowSyncPause ?? true,
            AllowDeleteTrackedDataAndScreenshots = tracking.AllowDeleteTrackedDataAndScreenshots ?? true,
            AllowUserSettingsEdit = general.AllowEditSettings ?? true,
            AllowUserOffTheRecord = tracking.AllowOffTheRecord ?? true,
            AllowExit = general.AllowExit ?? true,

            TrackAwayWithIdleTimeOverride = tracking.AwayWhenInactiveFor != null,
            AwayWhenInactiveFor = tracking.AwayWhenInactiveFor ?? 0,
            TreatSoundAsActive = tracking.TreatSoundAsActive ?? false,
            TreatMicrophoneAsActive = tracking.TreatMicrophoneAsActive ?? false,
            ObserveApplicationPreventingSleep = tracking.ObserveApplicationPreventingSleep ?? false,
            ShowAwayView = privacy.ComingFromAwayNotification ?? false,
            ShowAwayViewOverride = privacy.ComingFromAwayNotification != null,
            EnableScreenshots = screenshots.Enabled ?? false,
            EnableScreenshotsOverride = screenshots.Enabled != null,
            TrackPrivateBrowsing = tracking.TrackPrivateBrowsing,
            TrackPrivateBrowsingOverride = tracking.TrackPrivateBrowsing != null,

            TrackingSchedule = tracking.Schedule,
            TrackingLists = lists!,
            ApplicationTrackingOverride = lists?.ProcessWhitelist != null || lists?.ProcessBlacklist != null,
            WebsiteTrackingOverride = lists?.WebsiteWhitelist != null || lists?.WebsiteBlacklist != null,
            DocumentTrackingOverride = lists?.DocumentWhitelist != null || lists?.DocumentBlacklist != null,
            TitleTrackingOverride = lists?.TitleWhitelist != null || lists?.TitleBlacklist != null,

            CheckForNewVersion = s.AutomaticVersionCheck?.Enabled ?? false,
            CheckForNewVersionOverride = s.AutomaticVersionCheck?.Enabled != null,
            PasswordOverride = s.Database != null,
            Password = s.Database?.ForcedPassword,
            ShowTrayIcon = privacy.ShowTrayIcon ?? false,
            ShowTrayIconOverride = privacy.ShowTrayIcon != null,
            KeepUiRunningWhenClosed = general.KeepUiRunningWhenClosed ?? false,
            KeepUiRunningWhenClosedOverride = general.KeepUiRunningWhenClosed != null,
            AlwaysRunMinimized = general.AlwaysRunMinimized ?? false,
            AlwaysRunMinimizedOverride = general.AlwaysRunMinimized != null,
            StartWhenWindowsStarts = general.StartWhenWindowsStarts ?? false,
            StartWhenWindowsStartsOverride = general.StartWhenWindowsStarts != null,
            ProcessMonitorEnabled = general.ProcessMonitorEnabled ?? false,
            ProcessMonitorEnabledOverride = general.ProcessMonitorEnabled != null,
            FirstDayOfWeek = general.FirstDayOfWeek ?? default,
            FirstDayOfWeekOverride = general.FirstDayOfWeek != null,
            DayStartShift = display.DayStartShift ?? 0,
            DayStartShiftOverride = display.DayStartShift != null,
            TrackWindowTitles = tracking.TrackWindowTitles ?? false,
            TrackWindowTitlesOverride = tracking.TrackWindowTitles != null,
            MinActivityDuration = tracking.MinActivityDuration ?? 0,
            MinActivityDurationOverride = tracking.MinActivityDuration != null,
            TrackFavicons = tracking.TrackFavicons ?? false,
            TrackFaviconsOverride = tracking.TrackFavicons != null,
            ShowAwayViewIfStopwatchIsRunning = privacy.ShowAwayViewIfStopwatchIsRunning ?? false,
            ShowAwayViewIfStopwatchIsRunningOverride = privacy.ShowAwayViewIfStopwatchIsRunning != null,
            ShowAwayViewAlwaysAfterUnlock = tracking.ShowAwayViewAlwaysAfterUnlock ?? false,
            ShowAwayViewAlwaysAfterUnlockOverride = tracking.ShowAwayViewAlwaysAfterUnlock != null,
            LoginRequired = tagging.LoginRequired ?? false,
            LoginRequiredOverride = tagging.LoginRequired != null,
            ReminderInterval = tagging.ReminderInterval ?? 0,
            ReminderIntervalOverride = tagging.ReminderInterval != null,
            TrackOnClose = privacy.TrackOnClose ?? default,
            TrackOnCloseOverride = privacy.TrackOnClose != null,
            LockOnClose = privacy.LockOnClose ?? default,
            LockOnCloseOverride = privacy.LockOnClose != null,

            TooltipDisplay = screenshotSettings.TooltipDisplay ?? false,
            TooltipDisplayOverride = screenshotSettings.TooltipDisplay != null,
            CaptureMode = screenshotSettings.CaptureMode ?? default,
            CaptureModeOverride = screenshotSettings.CaptureMode != null,
            Interval = screenshotSettings.Interval ?? 0,
            IntervalOverride = screenshotSettings.Interval != null,
            Format = screenshotSettings.Format ?? default,
            FormatOverride = screenshotSettings.Format != null,
            ResolutionScale = screenshotSettings.ResolutionScale ?? 0,
            ResolutionScaleOverride = screenshotSettings.ResolutionScale != null,
            Quality = screenshotSettings.Quality ?? 0,
            QualityOverride = screenshotSettings.Quality != null,
            DoNotObserveApplicationChange = screenshotSettings.DoNotObserveApplicationChange ?? false,
            DoNotObserveApplicationChangeOverride = screenshotSettings.DoNotObserveApplicationChange != null,
            ScreenshotsTrackingOverride = screenshotSettings.ProcessWhitelist != null || screenshotSettings.ProcessBlacklist != null,
            ScreenshotList = new ScreenshotTrackingLists(screenshotSettings.ProcessWhitelist, screenshotSettings.ProcessBlacklist),
            MaxEnvironmentDirSize = screenshots.MaxEnvironmentDirSize ?? 0,
            MaxEnvironmentDirSizeOverride = screenshots.MaxEnvironmentDirSize != null,
            ScreenshotsDir = screenshots.Dir,
            ScreenshotsDirOverride = screenshots.Dir != null,
            KeepDays = screenshots.KeepDays ?? 0,
            KeepDaysOverride = screenshots.KeepDays != null,

            EnableBackup = backup.Enabled ?? false,
            EnableBackupOverride = backup.Enabled != null,
            BackupScheduleOverride = backup.TimeOfDay != null,
            DailyBackup = dailyBackup,
            DayOfWeek = backup.DayOfWeek,
            TimeOfDay = dailyBackup ? backup.TimeOfDay ?? default : default,
            TimeOfWeek = dailyBackup ? default : backup.TimeOfDay ?? default,
            FileName = backup.FileName,
            FileNameOverride = backup.FileName != null,
            Folder = backup.Folder,
            FolderOverride = backup.Folder != null,
            BackupFeatureOverride = backup.Features != null,
            ReportsDatabaseFeatureEnabled = backup.Features?.Contains(nameof(BackupFeature.ReportsDatabase)) == true,
            ScreenshotsFeatureEnabled = backup.Features?.Contains(nameof(BackupFeature.Screenshots)) == true,
            KeepCountOverride = backup.KeepCount != null,
            KeepCount = backup.KeepCount ?? 0,
            KeepCountAll = backup.KeepCount == 0,

            ExportDateTimeFormat = s.Export?.DateTimeFormat ?? default,
            ExportDateTimeFormatOverride = s.Export?.DateTimeFormat != null,
            DaySummaryTimeSpanFormat = display.DaySummaryTimeSpanFormat ?? default,
            DaySummaryTimeSpanFormatOverride = display.DaySummaryTimeSpanFormat != null,
            StatisticsTimeSpanFormat = display.StatisticsTimeSpanFormat ?? default,
            StatisticsTimeSpanFormatOverride = display.StatisticsTimeSpanFormat != null,
            ShowOvernightInactivity = tracking.ShowOvernightInactivity ?? false,
            ShowOvernightInactivityOverride = tracking.ShowOvernightInactivity != null,
            SnapPeriod = display.SnapPeriod ?? 0,
            SnapPeriodOverride = display.SnapPeriod != null,
            ThemeOverride = display.Theme != null,
            ThemeName = display.ThemeName.FormatThemeSettingFromThemeName(),
            RememberZoomRange = s.DayView?.Zoom?.RememberRange ?? false,
            RememberZoomRangeOverride = s.DayView?.Zoom?.RememberRange != null,

            ProxyAuthenticationOverride = proxy != null,
            ProxyAuthenticationEnable = proxy?.Username != null,
            ProxyAuthenticationUsername = proxy?.Username!,
            ProxyAuthenticationPassword = proxy?.Password!,

            ShowNotesOnSummary = tagging.ShowNotesOnSummary ?? false,
            ShowNotesOnSummaryOverride = tagging.ShowNotesOnSummary != null,
            StopStopwatchOnAppExit = s.Stopwatch?.StopOnAppExit ?? false,
            StopStopwatchOnAppExitOverride = s.Stopwatch?.StopOnAppExit != null,
            DefaultBillable = tagging.DefaultLabels?.Contains(TagLabels.Billable) == true,
            DefaultBillableOverride = tagging.DefaultLabels != null,
            RecentTagsCount = tagging.RecentTagsCount ?? 0,
            RecentTagsCountOverride = tagging.RecentTagsCount != null,
            ShowNotesOnRecentTags = tagging.ShowNotesOnRecentTags ?? false,
            ShowNotesOnRecentTagsOverride = tagging.ShowNotesOnRecentTags != null,
            TagConflictStrategyOverride = tagging.TagConflictStrategy != null || tagging._overrideTagConflictStrategy == "forbid",
            TagConflictStrategy = GetTagConflictStrategy(Enum.TryParse<TagMode>(tagging.TagConflictStrategy, out var mode) ? mode : null),

            DiagnosticsSettings = diagnosticsSettings,
        };
    }

    /// <summary>
    /// Maps the three matching TagMode values one to one, and null or any other value, including
    /// numbers outside the enum, gives Ask. For example, DoubleTag gives DoubleTag and null gives
    /// Ask.
    /// </summary>
    internal static TagConflictStrategy GetTagConflictStrategy(TagMode? mode)
    {
        if (mode != null)
        {
            switch (mode)
            {
                case TagMode.DoubleTag: return TagConflictStrategy.DoubleTag;
                case TagMode.FillBlanks: return TagConflictStrategy.FillBlanks;
                case TagMode.Overwrite: return TagConflictStrategy.Overwrite;
                default: return TagConflictStrategy.Ask;
            }
        }

        return TagConflictStrategy.Ask;
    }
}
