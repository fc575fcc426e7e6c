using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Users;
using System;
using static Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings.ClientSettingsThemeHelper;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>
/// Data sent to the admin page when it shows one client settings group; each setting usually pairs
/// with an ...Override flag.
/// </summary>
public class ClientSettingsGetViewModel
{
    public bool Enabled;
    public string Guid = null!;
    public string Name = null!;
    /// <summary>
    /// Users the group applies to.
    /// </summary>
    public string[] Users = null!;
    public bool ManageClientSettings;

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
    public bool PublishPhoneCalls;
    public bool PublishLocations;
    public int PublishInterval;
    public bool AllowSyncPause;
    public bool AllowDeleteTrackedDataAndScreenshots;
    public bool AllowUserSettingsEdit;
    public bool AllowUserOffTheRecord;
    public bool AllowExit;
    public int AwayWhenInactiveFor;
    public bool ShowAwayView;
    public bool ShowAwayViewOverride;
    public bool EnableScreenshots;
    public bool EnableScreenshotsOverride;

    /// <summary>
    /// Nullable here while the post model uses a plain bool, so an unset value reaches the page as
    /// null.
    /// </summary>
    public bool? TrackPrivateBrowsing;
    public bool TrackPrivateBrowsingOverride;

    public ClientSettingsTrackingScheduleDto TrackingSchedule = null!;

    public bool ApplicationTrackingOverride;
    public bool WebsiteTrackingOverride;
    public bool DocumentTrackingOverride;
    public bool TitleTrackingOverride;
    public ClientSettingsTrackingTrackingListDto TrackingLists = null!;

    public bool CheckForNewVersion;
    public bool CheckForNewVersionOverride;

    public bool PasswordOverride;
    /// <summary>
    /// Nullable; the post model carries a separate UpdatePassword flag, so an empty value here does
    /// not by itself mean no password.
    /// </summary>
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

    public int MaxEnvironmentDirSize;
    public bool MaxEnvironmentDirSizeOverride;

    public string? ScreenshotsDir;
    public bool ScreenshotsDirOverride;

    public int KeepDays;
    public bool KeepDaysOverride;

    public bool ScreenshotsTrackingOverride;
    /// <summary>
    /// Process lists that control screenshot capture; not initialised here, so it is null until
    /// assigned.
    /// </summary>
    public ScreenshotTrackingLists ScreenshotList;

    public bool EnableBackup;
    public bool EnableBackupOverride;

    public bool DailyBackup;
    /// <summary>
    /// Nullable day used with DailyBackup: TimeOfDay for daily backups, DayOfWeek plus TimeOfWeek
    /// for weekly ones.
    /// </summary>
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
    /// When true, KeepCount is presumably ignored and all backups are kept; the shown code does not
    /// enforce this.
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
    /// Holds the theme name string; ClientSettingsThemeHelper converts between this and the stored
    /// setting.
    /// </summary>
    public string ThemeName;

    public bool RememberZoomRangeOverride;
    public bool RememberZoomRange;

    public bool ProxyAuthenticationOverride;
    public bool ProxyAuthenticationEnable;
    public string ProxyAuthenticationUsername;
    /// <summary>
    /// Sent to the page as a string; the post model adds UpdateProxyAuthenticationPassword to mark
    /// whether a new one was entered.
    /// </summary>
    public string ProxyAuthenticationPassword;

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
    public TagConflictStrategy TagConflictStrategy;
    public string? DiagnosticsSettings;

    /// <summary>
    /// Maps a stored TagMode to the strategy shown in the UI. Null and any unlisted mode both give
    /// Ask.
    /// </summary>
    internal static TagConflictStrategy GetTagConflictStrategy(TagMode? mode)
    {
        // The switch alone would also send null to the default branch; this check just makes the
        // null case explicit.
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
