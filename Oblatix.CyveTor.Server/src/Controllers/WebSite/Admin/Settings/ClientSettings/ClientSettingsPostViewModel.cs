/*
 * Holds one client-settings profile in the editable shape that pairs with
 * ClientSettingsGetViewModel: the same settings and value-plus-Override pairs, but with several
 * values as raw strings and a few extra fields. It has no logic of its own, and none of its string
 * fields are parsed here.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using System;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public class ClientSettingsPostViewModel
{
    /// <summary>
    /// Enabled and Guid can be null here, unlike the Get model, where CreateFromResult always sets
    /// both from the profile.
    /// </summary>
    public bool? Enabled;
    public string? Guid;
    public string Name;
    public string[] Users;

    public bool UserCanChangePublishSettings;
    public bool PublishTagTimeline;
    public bool PublishAutoTagTimeline;
    public bool PublishComputerUsageTimeline;
    public bool PublishApplicationsTimeline;
    public bool PublishDocumentsTimeline;
    public bool PublishScreenshotsOverride;
    public bool PublishScreenshots;
    public bool UserCanChangePublishScreenshotsSetting;
    public bool BlurScreenshots;
    public bool PublishLocations;
    public bool PublishPhoneCalls;
    /// <summary>
    /// Tags has no counterpart in the Get model.
    /// </summary>
    public string Tags;
    /// <summary>
    /// A string here, but an int in the Get model.
    /// </summary>
    public string PublishInterval;
    public bool AllowSyncPause;
    public bool AllowDeleteTrackedDataAndScreenshots;
    public bool AllowUserSettingsEdit;
    public bool AllowUserOffTheRecord;
    public bool AllowExit;
    public int AwayWhenInactiveFor;
    public bool ObserveApplicationPreventingSleep;
    public bool ShowAwayView;
    public bool ShowAwayViewOverride;
    public bool EnableScreenshots;
    public bool EnableScreenshotsOverride;

    /// <summary>
    /// A plain bool here, while the Get model keeps it nullable.
    /// </summary>
    public bool TrackPrivateBrowsing;
    public bool TrackPrivateBrowsingOverride;

    /// <summary>
    /// The schedule comes as an override flag, weekday names and from/to strings, rather than the
    /// Get model's schedule DTO, which has no override flag of its own.
    /// </summary>
    public bool TrackingScheduleOverride;
    public string[] TrackingScheduleWeekdays;
    public string TrackingScheduleFrom;
    public string TrackingScheduleTo;

    /// <summary>
    /// Each tracking kind is an override flag, a mode string and one list string, where the Get
    /// model exposes the whitelist and blacklist arrays through TrackingLists.
    /// </summary>
    public bool ApplicationTrackingOverride;
    public string ApplicationTracking;
    public string ApplicationsList;

    public bool WebsiteTrackingOverride;
    public string WebSiteTracking;
    public string WebSitesList;

    public bool DocumentTrackingOverride;
    public string DocumentTracking;
    public string DocumentsList;

    public bool TitleTrackingOverride;
    public string TitleTracking;
    public string TitlesList;

    public bool CheckForNewVersion;
    public bool CheckForNewVersionOverride;

    /// <summary>
    /// UpdatePassword, like UpdateProxyAuthenticationPassword further down, has no counterpart in
    /// the Get model.
    /// </summary>
    public bool PasswordOverride;
    public string Password;
    public bool UpdatePassword;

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

    /// <summary>
    /// Pairs with AwayWhenInactiveFor above; TreatSoundAsActive and TreatMicrophoneAsActive have no
    /// override flag, as in the Get model.
    /// </summary>
    public bool TrackAwayWithIdleTimeOverride;
    public bool TreatSoundAsActive;
    public bool TreatMicrophoneAsActive;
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

    public bool ShowTrayIcon;
    public bool ShowTrayIconOverride;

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

    public ClientSettingsScreenCaptureMode CaptureMode;
    public bool CaptureModeOverride;

    public ClientSettingsScreenshotsImageFormat Format;
    public bool FormatOverride;

    public int ResolutionScale;
    public bool ResolutionScaleOverride;

    public int Interval;
    public bool IntervalOverride;

    public int Quality;
    public bool QualityOverride;

    public bool DoNotObserveApplicationChange;
    public bool DoNotObserveApplicationChangeOverride;

    public int MaxEnvironmentDirSize;
    public bool MaxEnvironmentDirSizeOverride;

    public string ScreenshotsDir;
    public bool ScreenshotsDirOverride;

    public int KeepDays;
    public bool KeepDaysOverride;

    /// <summary>
    /// Screenshot process lists come as a mode string and one list string instead of a
    /// ScreenshotTrackingLists object.
    /// </summary>
    public bool ScreenshotsTrackingOverride;
    public string ScreenshotsTracking;
    public string ScreenshotList;

    public bool EnableBackup;
    public bool EnableBackupOverride;

    /// <summary>
    /// The backup time is split across TimeOfDay and TimeOfWeek by DailyBackup, the same layout the
    /// Get model builds from one stored time.
    /// </summary>
    public bool DailyBackup;
    public int? DayOfWeek;
    public TimeSpan TimeOfDay;
    public TimeSpan TimeOfWeek;
    public bool BackupScheduleOverride;

    public string FileName;
    public bool FileNameOverride;

    public string Folder;
    public bool FolderOverride;

    public bool BackupFeatureOverride;

    public bool ReportsDatabaseFeatureEnabled;

    public bool ScreenshotsFeatureEnabled;

    public bool KeepCountOverride;
    public int KeepCount;
    /// <summary>
    /// KeepCountAll is a separate flag beside KeepCount, as in the Get model, where it is true for
    /// a stored 0.
    /// </summary>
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

    public bool ThemeOverride;
    /// <summary>
    /// Carries a Themes value as well as the ThemeName string, and the Get model fills only
    /// ThemeName.
    /// </summary>
    public Themes Theme;
    public string ThemeName;

    public bool RememberZoomRangeOverride;
    public bool RememberZoomRange;

    public bool ProxyAuthenticationOverride;
    public bool ProxyAuthenticationEnable;
    public string ProxyAuthenticationUsername;
    public string ProxyAuthenticationPassword;
    public bool UpdateProxyAuthenticationPassword;

    public bool ShowNotesOnSummaryOverride;
    public bool ShowNotesOnSummary;

    public bool StopStopwatchOnAppExitOverride;
    public bool StopStopwatchOnAppExit;

    public bool DefaultBillableOverride;
    public bool DefaultBillable;

    public bool RecentTagsCountOverride;
    public int RecentTagsCount;

    public bool ShowNotesOnRecentTagsOverride;
    public bool ShowNotesOnRecentTags;

    public bool TagConflictStrategyOverride;
    /// <summary>
    /// Uses the page's strategy enum, the same one GetTagConflictStrategy produces from a TagMode.
    /// </summary>
    public TagConflictStrategy TagConflictStrategy;

    public string? DiagnosticsSettings;
}
