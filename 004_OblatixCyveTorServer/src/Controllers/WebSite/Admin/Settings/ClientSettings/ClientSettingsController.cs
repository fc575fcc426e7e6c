/*
 * Serves the admin UI's client settings profiles: it lists them, flips their enabled state,
 * clones, deletes and saves them inside the stored client settings. Reads use a settings snapshot.
 * Each change takes an updater (tenant-scoped when multitenancy is enabled, global otherwise),
 * reads the current client settings, builds a new copy with the profile array changed, sets it
 * back, commits and disposes the updater. Post turns the flat form model into a ClientSettingsDto,
 * copying only fields whose override flag is set, then serializes it to JSON, patches a few keys
 * and stores the result as the profile's content. User names on a profile become user ids, and ids
 * already held by another profile are removed before saving.
 */
using System.Security.Cryptography;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Library;
using Oblatix.CyveTor.Server.Multitenancy;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Windows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings
{
    /// <summary>
    /// Every action lives under ui-api/clientsettings, carries [Authorize], and also checks the
    /// EditClientSettings operation on the caller's token before touching any settings.
    /// </summary>
    [Route("ui-api/clientsettings")]
    public class ClientSettingsController : Controller
    {
        /// <summary>
        /// Source of the read-only snapshot used by the GET paths and by the lazy lookup in Post,
        /// and of the updaters used for every write.
        /// </summary>
        readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Looks up Windows accounts for names that have no user yet; used only when the
        /// authentication type is Windows and the process runs on Windows.
        /// </summary>
        readonly IWindowsUserFinder _windowsUserFinder;
        /// <summary>
        /// Holds the caller's token, whose EditClientSettings check guards every action.
        /// </summary>
        readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Fetches or creates users from the Windows accounts that TransformUsernamesToUserIds
        /// finds.
        /// </summary>
        readonly IUserService _userService;
        /// <summary>
        /// Supplies all users, both for matching posted user names and for the user lookup handed
        /// to the view models.
        /// </summary>
        readonly IUserDatabase _userDatabase;
        /// <summary>
        /// When enabled, writes use the tenant-scoped updater, TransformUsernamesToUserIds always
        /// returns null, and the GET path builds view models against an empty user list.
        /// </summary>
        readonly IMultitenancySettings _multitenancySettings;

        public ClientSettingsController(GlobalAppSettings globalAppSettings, IWindowsUserFinder windowsUserFinder, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserService userService, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings)
        {
            _globalAppSettings = globalAppSettings;
            _windowsUserFinder = windowsUserFinder;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userService = userService;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
        }

        /// <summary>
        /// Passing null as the id returns every profile; when there are none the result is an empty
        /// array.
        /// </summary>
        [Authorize]
        [HttpGet]
        public Task<ClientSettingsGetViewModel[]> Get(CancellationToken cancellationToken)
        {
            return GetClientSettingsViewModelAsync(null, cancellationToken);
        }

        /// <summary>
        /// Reuses the list path with the id as filter; SingleOrDefault yields null when no profile
        /// has that id and throws if more than one profile does.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getById")]
        public async Task<ClientSettingsGetViewModel> GetById(string guid, CancellationToken cancellationToken)
        {
            var result = await GetClientSettingsViewModelAsync(guid, cancellationToken);
            return result.SingleOrDefault();
        }

        /// <summary>
        /// Flips Enabled on one profile and leaves the others as they are. Post and the GET paths
        /// call AssertAuthorized, but here a caller without EditClientSettings gets an early return
        /// and nothing changes; Clone and Delete behave the same way.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("toggleEnabled")]
        public async Task ToggleEnabled(string guid)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings))
                return;

            // The updater is taken before the try, so the finally below disposes it on every later
            // path, including the not-found throw.
            var updater = await (_multitenancySettings.Enabled ? _globalAppSettings.GetUpdaterAsync(CancellationToken.None) : _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None));

            try
            {
                // An unknown id, or a null profile array, throws before anything is set or
                // committed, so the stored settings stay as they were.
                var clientSettings = updater.GetClientSettings();
                var toggledProfile = clientSettings.Profiles?.FirstOrDefault(a => a.Id == guid)
                                     ?? throw new InvalidOperationException("Client settings not found");

                // The settings and profiles are records, so the array is rebuilt: the matching
                // profile is replaced by a copy with Enabled negated (true becomes false and the
                // reverse) and all others pass through in the same order.
                clientSettings = clientSettings with {
                    Profiles = clientSettings.Profiles?.Select(a => a.Id == toggledProfile.Id ? toggledProfile with { Enabled = !toggledProfile.Enabled } : a).ToArray(),
                };

                // The changed copy is set on the updater first and committed afterwards. Both
                // calls pass CancellationToken.None, so an aborted request does not cancel the
                // commit.
                updater.SetClientSettings(clientSettings);
                await updater.CommitAsync(CancellationToken.None);
            }
            finally
            {
                updater?.Dispose();
            }
        }

        /// <summary>
        /// Copies an existing profile's content and diagnostics settings under a fresh GUID and the
        /// given name. The copy starts disabled and with an empty user id array, not null, so it
        /// holds no users and does not trip the single null-user-ids check in Post.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("clone")]
        public async Task Clone(string guid, string name, CancellationToken cancellationToken)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings))
                return;

            var updater = await (_multitenancySettings.Enabled ? _globalAppSettings.GetUpdaterAsync(CancellationToken.None) : _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None));
            try
            {
                var clientSettings = updater.GetClientSettings();
                // The source profile must exist; otherwise the method throws and nothing is
                // written.
                var clonedProfile = clientSettings.Profiles?.FirstOrDefault(a => a.Id == guid)
                                    ?? throw new InvalidOperationException("Client settings not found");

                var newId = Guid.NewGuid();

                var clonedClientSettingsItem = new ClientSettingsProfile(
                    newId.ToString(),
                    name,
                    Array.Empty<int>(),
                    clonedProfile.Content,
                    false,
                    clonedProfile.DiagnosticsSettings
                );

                // Append keeps the existing order and puts the clone last. Profiles cannot be null
                // at this point, because the lookup above already found a profile in it.
                clientSettings = clientSettings with {
                    Profiles = clientSettings.Profiles?.Append(clonedClientSettingsItem).ToArray(),
                };

                updater.SetClientSettings(clientSettings);
                await updater.CommitAsync(CancellationToken.None);
            }
            finally
            {
                updater?.Dispose();
            }
        }

        /// <summary>
        /// Keeps only the profiles whose id differs from guid. An unknown id is not an error: the
        /// filtered array holds the same profiles and is committed anyway. A null profile array
        /// stays null.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("delete")]
        public async Task Delete(string guid)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings))
                return;
            
            var updater = await (_multitenancySettings.Enabled ? _globalAppSettings.GetUpdaterAsync(CancellationToken.None) : _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None));
            try
            {
                var clientSettings = updater.GetClientSettings();
                clientSettings = clientSettings with {
                    Profiles = clientSettings.Profiles?.Where(a => a.Id != guid)
                                                      .ToArray(),
                };
                updater.SetClientSettings(clientSettings);
                await updater.CommitAsync(CancellationToken.None);
            }
            finally
            {
                updater?.Dispose();
            }
        }

        /// <summary>
        /// Creates or replaces one profile from the flat form model. Most fields are copied only
        /// when their override flag is set, so an unchecked override leaves that DTO member at its
        /// default. A few values are written always, or only when they restrict the client, as
        /// noted below.
        /// </summary>
        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] ClientSettingsPostViewModel clientSettingsViewModel, CancellationToken cancellationToken)
        {
            try
            {
                // Authorization is checked first, so nothing is read or written before it passes.
                _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditClientSettings);

                // Loads the stored version of the same profile only on demand, after applying
                // PrepareForSave(false) to it. Its value is read only to keep an existing secret
                // when the form says a password was not changed, either the database password or
                // the proxy password. If neither case occurs, this snapshot read never happens.
                var settings = new Lazy<ClientSettingsDto>(() =>
                {
                    var result = _globalAppSettings.GetSnapshot()
                                                   .GetClientSettings()
                                                   .DeserializeProfile(clientSettingsViewModel.Guid);
                    
                    result.PrepareForSave(false);
                    return result;
                });

                // General and Tracking always exist, so the General and Tracking assignments below
                // need no null guard. Every other section is created on first use with ??=.
                var clientSettingsDto = new ClientSettingsDto
                {
                    General = new()
                    {
                        AllowEditSettings = clientSettingsViewModel.AllowUserSettingsEdit,
                        AllowExit = clientSettingsViewModel.AllowExit
                    },
                    Tracking = new()
                    {
                        AllowOffTheRecord = clientSettingsViewModel.AllowUserOffTheRecord,
                    }
                };

                // With the password override on, ForcedPassword is either the trimmed new
                // password, so "  abc " is saved as "abc", or, when UpdatePassword is false, the
                // stored value from the lazy lookup, which is null when the stored profile has no
                // database section.
                if (clientSettingsViewModel.PasswordOverride)
                {
                    clientSettingsDto.Database = new()
                    {
                        ForcedPassword = !clientSettingsViewModel.UpdatePassword ? settings.Value?.Database?.ForcedPassword : clientSettingsViewModel.Password.Trim()
                    };
                }

                if (clientSettingsViewModel.ShowAwayViewOverride)
                {
                    // Several overrides write into PrivacyAndNotifications; ??= makes the first
                    // one create the section and lets later ones reuse it.
                    clientSettingsDto.PrivacyAndNotifications ??= new();
                    clientSettingsDto.PrivacyAndNotifications.ComingFromAwayNotification = clientSettingsViewModel.ShowAwayView;
                }

                if (clientSettingsViewModel.EnableScreenshotsOverride)
                {
                    clientSettingsDto.Screenshots ??= new();
                    clientSettingsDto.Screenshots.Enabled = clientSettingsViewModel.EnableScreenshots;
                }

                // These Tracking and General members are written directly because both sections
                // were created in the initializer above.
                if (clientSettingsViewModel.TrackWindowTitlesOverride)
                    clientSettingsDto.Tracking.TrackWindowTitles = clientSettingsViewModel.TrackWindowTitles;
                if (clientSettingsViewModel.TrackPrivateBrowsingOverride)
                    clientSettingsDto.Tracking.TrackPrivateBrowsing = clientSettingsViewModel.TrackPrivateBrowsing;

                if (clientSettingsViewModel.KeepUiRunningWhenClosedOverride)
                    clientSettingsDto.General.KeepUiRunningWhenClosed = clientSettingsViewModel.KeepUiRunningWhenClosed;

                if (clientSettingsViewModel.AlwaysRunMinimizedOverride)
                    clientSettingsDto.General.AlwaysRunMinimized = clientSettingsViewModel.AlwaysRunMinimized;

                if (clientSettingsViewModel.StartWhenWindowsStartsOverride)
                    clientSettingsDto.General.StartWhenWindowsStarts = clientSettingsViewModel.StartWhenWindowsStarts;

                if (clientSettingsViewModel.ProcessMonitorEnabledOverride)
                    clientSettingsDto.General.ProcessMonitorEnabled = clientSettingsViewModel.ProcessMonitorEnabled;
                
                if (clientSettingsViewModel.FirstDayOfWeekOverride)
                    clientSettingsDto.General.FirstDayOfWeek = clientSettingsViewModel.FirstDayOfWeek;

                // Display is shared by several overrides below and is created on first use.
                if (clientSettingsViewModel.DayStartShiftOverride)
                {
                    clientSettingsDto.Display ??= new();
                    clientSettingsDto.Display.DayStartShift = clientSettingsViewModel.DayStartShift;
                }

                // One override flag controls four tracking values at once: they are copied
                // together or not at all.
                if (clientSettingsViewModel.TrackAwayWithIdleTimeOverride)
                {
                    clientSettingsDto.Tracking.TreatSoundAsActive = clientSettingsViewModel.TreatSoundAsActive;
                    clientSettingsDto.Tracking.TreatMicrophoneAsActive = clientSettingsViewModel.TreatMicrophoneAsActive;
                    clientSettingsDto.Tracking.AwayWhenInactiveFor = clientSettingsViewModel.AwayWhenInactiveFor;
                    clientSettingsDto.Tracking.ObserveApplicationPreventingSleep = clientSettingsViewModel.ObserveApplicationPreventingSleep;
                }

                if (clientSettingsViewModel.MinActivityDurationOverride)
                    clientSettingsDto.Tracking.MinActivityDuration = clientSettingsViewModel.MinActivityDuration;

                if (clientSettingsViewModel.TrackFaviconsOverride)
                    clientSettingsDto.Tracking.TrackFavicons = clientSettingsViewModel.TrackFavicons;

                if (clientSettingsViewModel.ShowTrayIconOverride)
                {
                    clientSettingsDto.PrivacyAndNotifications ??= new();
                    clientSettingsDto.PrivacyAndNotifications.ShowTrayIcon = clientSettingsViewModel.ShowTrayIcon;
                }

                if (clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunningOverride)
                {
                    clientSettingsDto.PrivacyAndNotifications ??= new();
                    clientSettingsDto.PrivacyAndNotifications.ShowAwayViewIfStopwatchIsRunning = clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunning;
                }

                if (clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlockOverride)
                    clientSettingsDto.Tracking.ShowAwayViewAlwaysAfterUnlock = clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlock;

                if (clientSettingsViewModel.LoginRequiredOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    clientSettingsDto.Tagging.LoginRequired = clientSettingsViewModel.LoginRequired;
                }

                if (clientSettingsViewModel.ReminderIntervalOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    clientSettingsDto.Tagging.ReminderInterval = clientSettingsViewModel.ReminderInterval;
                }

                if (clientSettingsViewModel.TrackOnCloseOverride)
                {
                    clientSettingsDto.PrivacyAndNotifications ??= new();
                    clientSettingsDto.PrivacyAndNotifications.TrackOnClose = clientSettingsViewModel.TrackOnClose;
                }

                if (clientSettingsViewModel.LockOnCloseOverride)
                {
                    clientSettingsDto.PrivacyAndNotifications ??= new();
                    clientSettingsDto.PrivacyAndNotifications.LockOnClose = clientSettingsViewModel.LockOnClose;
                }

                // Screenshot capture settings live two levels deep, so each of these blocks
                // creates Tracking.Screenshots and its Settings on first use before writing one
                // member.
                if (clientSettingsViewModel.TooltipDisplayOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.TooltipDisplay = clientSettingsViewModel.TooltipDisplay;
                }

                if (clientSettingsViewModel.CaptureModeOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    // CaptureMode and Format are cast from the form's value to the DTO's nullable
                    // enums, and a C# enum cast does not check that the number names a defined
                    // member.
                    clientSettingsDto.Tracking.Screenshots.Settings.CaptureMode = (ClientSettingsScreenCaptureMode?)clientSettingsViewModel.CaptureMode;
                }

                if (clientSettingsViewModel.IntervalOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.Interval = clientSettingsViewModel.Interval;
                }

                if (clientSettingsViewModel.FormatOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.Format = (ClientSettingsScreenshotsImageFormat?)clientSettingsViewModel.Format;
                }

                if (clientSettingsViewModel.ResolutionScaleOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.ResolutionScale = clientSettingsViewModel.ResolutionScale;
                }

                if (clientSettingsViewModel.QualityOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.Quality = clientSettingsViewModel.Quality;
                }

                if (clientSettingsViewModel.DoNotObserveApplicationChangeOverride)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                    clientSettingsDto.Tracking.Screenshots.Settings.DoNotObserveApplicationChange = clientSettingsViewModel.DoNotObserveApplicationChange;
                }

                // This is not an override pair: the member is written only when it is false, so
                // allowing deletion leaves it unset while forbidding it stores false. This branch
                // also creates Tracking.Screenshots.
                if (!clientSettingsViewModel.AllowDeleteTrackedDataAndScreenshots)
                {
                    clientSettingsDto.Tracking.Screenshots ??= new();
                    clientSettingsDto.Tracking.AllowDeleteTrackedDataAndScreenshots = clientSettingsViewModel.AllowDeleteTrackedDataAndScreenshots;
                }

                // MaxEnvironmentDirSize, Dir and KeepDays go into the top-level Screenshots
                // section, which is a different object from Tracking.Screenshots.
                if (clientSettingsViewModel.MaxEnvironmentDirSizeOverride)
                {
                    clientSettingsDto.Screenshots ??= new();
                    clientSettingsDto.Screenshots.MaxEnvironmentDirSize = clientSettingsViewModel.MaxEnvironmentDirSize;
                }

                if (clientSettingsViewModel.ScreenshotsDirOverride)
                {
                    clientSettingsDto.Screenshots ??= new();
                    clientSettingsDto.Screenshots.Dir = clientSettingsViewModel.ScreenshotsDir;
                }

                if (clientSettingsViewModel.KeepDaysOverride)
                {
                    clientSettingsDto.Screenshots ??= new();
                    clientSettingsDto.Screenshots.KeepDays = clientSettingsViewModel.KeepDays;
                }

                // ScheduledBackup is always created, unlike the other sections. Its Features is
                // null whenever BackupFeatureOverride is off.
                clientSettingsDto.ScheduledBackup = new()
                {
                    Features = SetBackupFeatures(clientSettingsViewModel)
                };

                if (clientSettingsViewModel.EnableBackupOverride)
                    clientSettingsDto.ScheduledBackup.Enabled = clientSettingsViewModel.EnableBackup;

                // A daily schedule sets only TimeOfDay and leaves DayOfWeek at its default. A
                // weekly schedule stores DayOfWeek and takes TimeOfDay from TimeOfWeek. The daily
                // case is flagged later as modifyWeekStart, so that dayOfWeek is written into the
                // JSON explicitly.
                if (clientSettingsViewModel.BackupScheduleOverride)
                {
                    if (clientSettingsViewModel.DailyBackup)
                        clientSettingsDto.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfDay;
                    else
                    {
                        clientSettingsDto.ScheduledBackup.DayOfWeek = clientSettingsViewModel.DayOfWeek;
                        clientSettingsDto.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfWeek;
                    }
                }

                if (clientSettingsViewModel.FileNameOverride)
                    clientSettingsDto.ScheduledBackup.FileName = clientSettingsViewModel.FileName;

                if (clientSettingsViewModel.FolderOverride)
                    clientSettingsDto.ScheduledBackup.Folder = clientSettingsViewModel.Folder;

                // KeepCountAll stores 0 in place of a number; otherwise the form's count is kept,
                // so KeepCount 5 with KeepCountAll false saves 5.
                if (clientSettingsViewModel.KeepCountOverride)
                    clientSettingsDto.ScheduledBackup.KeepCount = clientSettingsViewModel.KeepCountAll ? 0 : clientSettingsViewModel.KeepCount;

                if (clientSettingsViewModel.ExportDateTimeFormatOverride)
                {
                    clientSettingsDto.Export ??= new();
                    clientSettingsDto.Export.DateTimeFormat = clientSettingsViewModel.ExportDateTimeFormat;
                }

                if (clientSettingsViewModel.StatisticsTimeSpanFormatOverride)
                {
                    clientSettingsDto.Display ??= new();
                    clientSettingsDto.Display.StatisticsTimeSpanFormat = clientSettingsViewModel.StatisticsTimeSpanFormat;
                }

                if (clientSettingsViewModel.DaySummaryTimeSpanFormatOverride)
                {
                    clientSettingsDto.Display ??= new();
                    clientSettingsDto.Display.DaySummaryTimeSpanFormat = clientSettingsViewModel.DaySummaryTimeSpanFormat;
                }

                if (clientSettingsViewModel.ShowOvernightInactivityOverride)
                {
                    clientSettingsDto.Display ??= new();
                    clientSettingsDto.Tracking.ShowOvernightInactivity = clientSettingsViewModel.ShowOvernightInactivity;
                }

                if (clientSettingsViewModel.SnapPeriodOverride)
                {
                    clientSettingsDto.Display ??= new();
                    clientSettingsDto.Display.SnapPeriod = clientSettingsViewModel.SnapPeriod;
                }

                // Set when the theme helper gives no theme name; the serialized JSON later gets
                // display.themeName written explicitly from that null value through
                // DynamicSettings.Update.
                bool fixNullForLegacyTheme = false;
                if (clientSettingsViewModel.ThemeOverride)
                {
                    clientSettingsDto.Display ??= new();
                    // ThemeName and the legacy Theme are both derived from the same form value, so
                    // one choice fills both members.
                    clientSettingsDto.Display.ThemeName = ClientSettingsThemeHelper.FormatThemNameFromThemeSetting(clientSettingsViewModel.ThemeName);
                    if (clientSettingsDto.Display.ThemeName is null)
                        fixNullForLegacyTheme = true;
                    
                    clientSettingsDto.Display.Theme = ClientSettingsThemeHelper.FormatLegacyThemeFromThemeName(clientSettingsViewModel.ThemeName);
                }

                if (clientSettingsViewModel.RememberZoomRangeOverride)
                {
                    clientSettingsDto.DayView ??= new();
                    clientSettingsDto.DayView.Zoom ??= new();
                    clientSettingsDto.DayView.Zoom.RememberRange = clientSettingsViewModel.RememberZoomRange;
                }

                if (clientSettingsViewModel.ShowNotesOnSummaryOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    clientSettingsDto.Tagging.ShowNotesOnSummary = clientSettingsViewModel.ShowNotesOnSummary;
                }

                if (clientSettingsViewModel.StopStopwatchOnAppExitOverride)
                {
                    clientSettingsDto.Stopwatch ??= new();
                    clientSettingsDto.Stopwatch.StopOnAppExit = clientSettingsViewModel.StopStopwatchOnAppExit;
                }

                // Turning billable on stores a one-element default label list; turning it off
                // stores an empty list rather than leaving the member unset.
                if (clientSettingsViewModel.DefaultBillableOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    if (clientSettingsViewModel.DefaultBillable)
                        clientSettingsDto.Tagging.DefaultLabels = [TagLabels.Billable];
                    else
                        clientSettingsDto.Tagging.DefaultLabels = [];
                }

                if (clientSettingsViewModel.RecentTagsCountOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    clientSettingsDto.Tagging.RecentTagsCount = clientSettingsViewModel.RecentTagsCount;
                }

                if (clientSettingsViewModel.ShowNotesOnRecentTagsOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    clientSettingsDto.Tagging.ShowNotesOnRecentTags = clientSettingsViewModel.ShowNotesOnRecentTags;
                }

                // Ask is not stored as a strategy: the DTO member stays unset, the override marker
                // for this member is set to forbid, and the JSON key is written later through
                // fixNullForLegacyTagConflictStrategyForbidden. Other choices are stored as the
                // TagMode name, so FillBlanks becomes "ShiftForTaggedOnly".
                if (clientSettingsViewModel.TagConflictStrategyOverride)
                {
                    clientSettingsDto.Tagging ??= new();
                    if (clientSettingsViewModel.TagConflictStrategy != TagConflictStrategy.Ask)
                        clientSettingsDto.Tagging.TagConflictStrategy = ConvertToTagModeSettingValue(clientSettingsViewModel.TagConflictStrategy).ToString();
                    else
                        clientSettingsDto.Tagging._overrideTagConflictStrategy = "forbid";
                }

                // The schedule and list helpers do nothing for a category whose override is off.
                // ParseJsonTrackingSchedule throws on a malformed time or weekday, which aborts
                // the request before any updater is taken.
                ParseJsonTrackingSchedule(clientSettingsDto, clientSettingsViewModel.TrackingScheduleOverride, clientSettingsViewModel.TrackingScheduleWeekdays, clientSettingsViewModel.TrackingScheduleFrom, clientSettingsViewModel.TrackingScheduleTo);
                ParseJsonTrackingLists(clientSettingsDto, clientSettingsViewModel.ApplicationTrackingOverride, clientSettingsViewModel.ApplicationTracking, clientSettingsViewModel.ApplicationsList, clientSettingsViewModel.WebsiteTrackingOverride, clientSettingsViewModel.WebSiteTracking, clientSettingsViewModel.WebSitesList, clientSettingsViewModel.DocumentTrackingOverride, clientSettingsViewModel.DocumentTracking, clientSettingsViewModel.DocumentsList, clientSettingsViewModel.TitleTrackingOverride, clientSettingsViewModel.TitleTracking, clientSettingsViewModel.TitlesList, clientSettingsViewModel.ScreenshotsTrackingOverride, clientSettingsViewModel.ScreenshotsTracking, clientSettingsViewModel.ScreenshotList);

                if (clientSettingsViewModel.CheckForNewVersionOverride)
                {
                    clientSettingsDto.AutomaticVersionCheck ??= new();
                    clientSettingsDto.AutomaticVersionCheck.Enabled = clientSettingsViewModel.CheckForNewVersion;
                }

                // Enabling proxy authentication stores the username and either the new password
                // or, when UpdateProxyAuthenticationPassword is false, the stored one from the
                // lazy lookup. Disabling it clears both to null, so the clearing is written
                // explicitly rather than left unset.
                if (clientSettingsViewModel.ProxyAuthenticationOverride)
                {
                    clientSettingsDto.Connection ??= new();
                    clientSettingsDto.Connection.Proxy ??= new();

                    if (clientSettingsViewModel.ProxyAuthenticationEnable)
                    {
                        clientSettingsDto.Connection.Proxy.Username = clientSettingsViewModel.ProxyAuthenticationUsername;
                        clientSettingsDto.Connection.Proxy.Password = clientSettingsViewModel.UpdateProxyAuthenticationPassword
                            ? clientSettingsViewModel.ProxyAuthenticationPassword
                            : settings.Value?.Connection?.Proxy?.Password;
                    }
                    else
                    {
                        clientSettingsDto.Connection.Proxy.Username = null;
                        clientSettingsDto.Connection.Proxy.Password = null;
                    }
                }

                // Server-side publishing settings form their own section, which is attached to the
                // DTO only after PrepareForSave.
                var serverClientSettingsDto = new ClientSettingsServerDto();
                var serverTimelines = new List<ClientSettingsServerTimelineDto>();
                // Each ticked publish option adds one timeline entry in a fixed order. Only the
                // tag timeline gets Home set to "server"; all others leave Home null. With nothing
                // ticked, Timelines is an empty array, not null.
                if (clientSettingsViewModel.PublishTagTimeline)
                    serverTimelines.Add(new() { Home = "server", SchemaName = "CyveTor/Tags" });
                if (clientSettingsViewModel.PublishAutoTagTimeline)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/AutoTags" });
                if (clientSettingsViewModel.PublishComputerUsageTimeline)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/ComputerUsage" });
                if (clientSettingsViewModel.PublishApplicationsTimeline)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/Applications" });
                if (clientSettingsViewModel.PublishDocumentsTimeline)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/Documents" });
                if (clientSettingsViewModel.PublishLocations)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/Locations" });
                if (clientSettingsViewModel.PublishPhoneCalls)
                    serverTimelines.Add(new() { Home = null, SchemaName = "CyveTor/PhoneCalls" });
                serverClientSettingsDto.Timelines = serverTimelines.ToArray();

                // Publishing and blurring screenshots need at least one of the computer usage,
                // applications or documents timelines. For example, publishing only the tag
                // timeline with PublishScreenshots ticked still stores false for both.
                bool publishHappening = clientSettingsViewModel.PublishComputerUsageTimeline || clientSettingsViewModel.PublishApplicationsTimeline || clientSettingsViewModel.PublishDocumentsTimeline;
                if (publishHappening && clientSettingsViewModel.PublishScreenshots)
                    serverClientSettingsDto.PublishScreenshots = true;
                else
                    serverClientSettingsDto.PublishScreenshots = false;

                // Only the allow case sets the marker; otherwise the member keeps the default of a
                // new ClientSettingsServerDto.
                if (clientSettingsViewModel.UserCanChangePublishScreenshotsSetting)
                    serverClientSettingsDto._overridePublishScreenshots = "allow";

                if (publishHappening && clientSettingsViewModel.BlurScreenshots)
                    serverClientSettingsDto.BlurScreenshots = true;
                else
                    serverClientSettingsDto.BlurScreenshots = false;

                // An unparsable or empty interval string leaves SyncInterval unset instead of
                // failing: "15" stores 15, while "15m" stores nothing.
                if (int.TryParse(clientSettingsViewModel.PublishInterval, out int syncValue))
                    serverClientSettingsDto.SyncInterval = syncValue;

                if (clientSettingsViewModel.UserCanChangePublishSettings)
                    serverClientSettingsDto._overrideTimelines = "allow";

                // The member is set only for the restrictive false value; allowing pause leaves it
                // at the DTO's default.
                if (!clientSettingsViewModel.AllowSyncPause)
                    serverClientSettingsDto.AllowSyncPause = clientSettingsViewModel.AllowSyncPause;

                // PrepareForSave(true) runs on the assembled DTO. Only then is the top-level
                // override marker set to forbid and the Server section assigned, so PrepareForSave
                // runs before Server is assigned.
                clientSettingsDto.PrepareForSave(true);
                clientSettingsDto._override = "forbid";
                clientSettingsDto.Server = serverClientSettingsDto;

                // Three cases need a key written into the serialized JSON after the fact: a daily
                // backup schedule (dayOfWeek), the Ask tag strategy (tagConflictStrategy) and a
                // theme with no name (themeName). Each Update later sets its key from the DTO's
                // current value.
                var modifyWeekStart = clientSettingsViewModel is { DailyBackup: true, BackupScheduleOverride: true };
                var fixNullForLegacyTagConflictStrategyForbidden = clientSettingsViewModel is { TagConflictStrategy: TagConflictStrategy.Ask, TagConflictStrategyOverride: true };

                // With multitenancy the tenant-scoped updater is used; otherwise the global one,
                // as in ToggleEnabled, Clone and Delete.
                var globalAppSettingsUpdater = _multitenancySettings.Enabled
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                try
                {
                    // The DTO is serialized with the shared JSON settings and wrapped in
                    // DynamicSettings so single keys can be set by dotted path. The result of each
                    // Update is reassigned and used from then on, and the final JSON becomes the
                    // profile content.
                    var deserializedJson = new DynamicSettings(JsonConvert.SerializeObject(clientSettingsDto, JsonSettings.Default));

                    if (modifyWeekStart)
                        deserializedJson = deserializedJson.Update("scheduledBackup.dayOfWeek", clientSettingsDto.ScheduledBackup.DayOfWeek);
                    if (fixNullForLegacyTagConflictStrategyForbidden)
                        deserializedJson = deserializedJson.Update("tagging.tagConflictStrategy", clientSettingsDto.Tagging.TagConflictStrategy);
                    if (fixNullForLegacyTheme)
                        deserializedJson = deserializedJson.Update("display.themeName", clientSettingsDto.Display.ThemeName);

                    // The profile list used for merging comes from the updater that will commit
                    // it, not from the snapshot read by the lazy lookup.
                    var clientSettings = globalAppSettingsUpdater.GetClientSettings();

                    // A missing Guid means a new profile with a fresh id. Enabled becomes false
                    // when absent, and a blank or whitespace diagnostics string is stored as null.
                    var clientSettingsItem = new ClientSettingsProfile(
                        clientSettingsViewModel.Guid ?? Guid.NewGuid().ToString(),
                        clientSettingsViewModel.Name,
                        await TransformUsernamesToUserIds(clientSettingsViewModel.Users, cancellationToken),
                        deserializedJson.Serialize(),
                        clientSettingsViewModel.Enabled.GetValueOrDefault(),
                        string.IsNullOrWhiteSpace(clientSettingsViewModel.DiagnosticsSettings) ? null : clientSettingsViewModel.DiagnosticsSettings
                    );

                    // Drops every user id that a different profile already holds, so this save
                    // never adds a user id held by another profile.
                    clientSettingsItem = RemoveAlreadyUsedUserIds(clientSettings, clientSettingsItem);

                    // Only one profile may have null user ids: if a different profile already
                    // does, the method returns without committing. With multitenancy enabled every
                    // posted profile gets null user ids, so a save that would add a second such
                    // profile is dropped this way.
                    if (clientSettingsItem.UserIds is null && clientSettings.Profiles?.FirstOrDefault(a => a.Id != clientSettingsItem.Id && a.UserIds is null) is not null)
                        return;

                    // A profile with the posted Guid is replaced in place. If the list is null, it
                    // becomes a one-element array; otherwise the profile is appended last, keeping
                    // a posted Guid that was not yet in the list as its id.
                    if (clientSettings.Profiles?.FirstOrDefault(a => a.Id == clientSettingsViewModel.Guid) is not null)
                    {
                        clientSettings = clientSettings with {
                            Profiles = clientSettings.Profiles?.Select(a => a.Id == clientSettingsItem.Id ? clientSettingsItem : a).ToArray(),
                        };
                    }
                    else if (clientSettings.Profiles is null)
                    {
                        clientSettings = clientSettings with {
                            Profiles = [clientSettingsItem],
                        };
                    }
                    else
                    {
                        clientSettings = clientSettings with {
                            Profiles = clientSettings.Profiles.Append(clientSettingsItem).ToArray(),
                        };
                    }

                    globalAppSettingsUpdater.SetClientSettings(clientSettings);
                    await globalAppSettingsUpdater.CommitAsync(CancellationToken.None);
                }
                finally
                {
                    globalAppSettingsUpdater?.Dispose();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Turns form user names into user ids. A null input, and every input when multitenancy is
        /// on, gives null; an empty input gives an empty array. Names are matched to existing users
        /// ignoring case, and with any authentication type other than Windows, names with no
        /// existing user are simply dropped.
        /// </summary>
        async Task<int[]?> TransformUsernamesToUserIds(string[]? usernames, CancellationToken cancellationToken)
        {
            var parsedUsernames = usernames;
            
            if (parsedUsernames is null || _multitenancySettings.Enabled is true)
                return null;
            if (!parsedUsernames.Any())
                return [];

            var usersInDb = (await _userDatabase.GetAllUsersAsync(cancellationToken))
                    .Where(a => parsedUsernames.Any(c => a.Username.Equals(c, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();

            // Only the exact string "Windows" switches on the Windows account lookup below.
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

            if (authenticationType != "Windows")
                return usersInDb
                    .Select(a => a.UserId)
                    .ToArray();
            
            // On Windows, names not among the matched users' names are looked up through the
            // Windows user finder, and names it cannot find are discarded. On other platforms the
            // source list is empty, so only already existing users contribute ids.
            var userSources = (OperatingSystem.IsWindows()
                ? parsedUsernames.Except(usersInDb.Select(a => a.Username).Distinct(StringComparer.OrdinalIgnoreCase))
                    .Select(a => _windowsUserFinder.Find(a))
                    .Where<WindowsUser?>(a => a is not null)
                    .ToArray()
                : []).Cast<IUserSource>()
                .ToArray();

            // Users fetched or created for the Windows accounts are joined with the matched
            // existing users, and their UserId values form the result.
            return (await _userService.GetOrCreateUsersAsync(userSources, cancellationToken))
                    .Union(usersInDb)
                    .Select(a => a.UserId)
                    .ToArray();
        }

        /// <summary>
        /// Removes from the profile each user id that a profile with a different Id already holds.
        /// For example, if profile A has [1, 2] and the posted profile asks for [2, 3], it keeps
        /// [3]. The profile's own stored entry is excluded by Id, and null or empty user id lists
        /// are returned unchanged.
        /// </summary>
        ClientSettingsProfile RemoveAlreadyUsedUserIds(Oblatix.CyveTor.Server.ClientSettings.ClientSettings clientSettings, ClientSettingsProfile profile)
        {
            var clientSettingsProfile = profile;
            if (clientSettingsProfile.UserIds is { Count: > 0 })
            {
                var result = clientSettingsProfile with {
                    UserIds = clientSettingsProfile.UserIds.Except(clientSettings.Profiles?.Where(a => a.Id != clientSettingsProfile.Id && a.UserIds is not null)
                                                                      .SelectMany(p => p.UserIds ?? [])
                                                           ?? []).ToArray(),
                };

                return result;
            }

            return clientSettingsProfile;
        }

        /// <summary>
        /// Splits a multi-line text box value into trimmed entries. Null input gives an empty array
        /// rather than null, so an "only" or "except" mode with no text stores an empty list.
        /// </summary>
        string[] SplitTrackingList(string? text)
        {
            return text?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray() ?? [];
        }

        /// <summary>
        /// Builds one day entry per weekday string, each with a single enabled range from the start
        /// to the end time. Skipped when the override is off or weekdays is null; an empty weekdays
        /// array yields a schedule with no days.
        /// </summary>
        void ParseJsonTrackingSchedule(ClientSettingsDto clientSettingsDto, bool scheduleOverride, string[]? weekdays, string from, string to)
        {
            if (!scheduleOverride || weekdays is null)
                return;

            // TimeSpan.Parse throws on bad input, which fails the Post request. "8:30" is written as
            // "08:30".
            var trackFrom = TimeSpan.Parse(from);
            var trackTo = TimeSpan.Parse(to);

            // Each weekday is parsed with int.Parse, so "1" becomes DayOfWeek 1 and a non-numeric
            // value throws out of Post.
            clientSettingsDto.Tracking.Schedule = new()
            {
                Days = weekdays.Select(day => new ClientSettingsTrackingScheduleDayDto()
                {
                    DayOfWeek = int.Parse(day),
                    TrackingEnabled = [
                        new()
                        {
                            // The hh\:mm format keeps only the hours and minutes component, so
                            // 17:45:30 is stored as "17:45".
                            StartTimeOfDay = $"{trackFrom:hh\\:mm}",
                            EndTimeOfDay = $"{trackTo:hh\\:mm}",
                        },
                    ],
                }).ToArray(),
            };
        }

        /// <summary>
        /// Handles the five tracking lists the same way: "only" stores the lines as a whitelist,
        /// "except" as a blacklist, "all" stores an empty blacklist, and any other mode string
        /// writes no list. Applications, websites, documents and titles go into
        /// Tracking.TrackingLists; screenshot processes go into the screenshot capture settings.
        /// </summary>
        void ParseJsonTrackingLists(ClientSettingsDto clientSettingsDto, bool applicationTrackingOverride, string applicationTracking, string applicationsList, bool websiteTrackingOverride, string websiteTracking, string websitesList, bool documentTrackingOverride, string documentTracking, string documentsList, bool titleTrackingOverride, string titleTracking, string titlesList, bool screenshotsTrackingOverride, string screenshotsTracking, string? screenshotList)
        {
            if (applicationTrackingOverride)
            {
                // The container is created as soon as the override is on, even when the mode
                // matches none of the three strings. Each call sets at most one of the whitelist
                // or the blacklist.
                clientSettingsDto.Tracking.TrackingLists ??= new();
                if (applicationTracking == "only")
                    clientSettingsDto.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
                else if (applicationTracking == "except")
                    clientSettingsDto.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
                else if (applicationTracking == "all")
                    clientSettingsDto.Tracking.TrackingLists.ProcessBlacklist = [];
            }

            if (websiteTrackingOverride)
            {
                clientSettingsDto.Tracking.TrackingLists ??= new();
                if (websiteTracking == "only")
                    clientSettingsDto.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(websitesList);
                else if (websiteTracking == "except")
                    clientSettingsDto.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(websitesList);
                else if (websiteTracking == "all")
                    clientSettingsDto.Tracking.TrackingLists.WebsiteBlacklist = [];
            }

            if (documentTrackingOverride)
            {
                clientSettingsDto.Tracking.TrackingLists ??= new();
                if (documentTracking == "only")
                    clientSettingsDto.Tracking.TrackingLists.DocumentWhitelist = SplitTrackingList(documentsList);
                else if (documentTracking == "except")
                    clientSettingsDto.Tracking.TrackingLists.DocumentBlacklist = SplitTrackingList(documentsList);
                else if (documentTracking == "all")
                    clientSettingsDto.Tracking.TrackingLists.DocumentBlacklist = [];
            }

            if (titleTrackingOverride)
            {
                clientSettingsDto.Tracking.TrackingLists ??= new();
                if (titleTracking == "only")
                    clientSettingsDto.Tracking.TrackingLists.TitleWhitelist = SplitTrackingList(titlesList);
                else if (titleTracking == "except")
                    clientSettingsDto.Tracking.TrackingLists.TitleBlacklist = SplitTrackingList(titlesList);
                else if (titleTracking == "all")
                    clientSettingsDto.Tracking.TrackingLists.TitleBlacklist = [];
            }

            // Screenshot lists are process lists kept in Tracking.Screenshots.Settings, not in
            // TrackingLists.
            if (screenshotsTrackingOverride)
            {
                clientSettingsDto.Tracking.Screenshots ??= new();
                clientSettingsDto.Tracking.Screenshots.Settings ??= new();
                if (screenshotsTracking == "only")
                    clientSettingsDto.Tracking.Screenshots.Settings.ProcessWhitelist = SplitTrackingList(screenshotList);
                else if (screenshotsTracking == "except")
                    clientSettingsDto.Tracking.Screenshots.Settings.ProcessBlacklist = SplitTrackingList(screenshotList);
                else if (screenshotsTracking == "all")
                    clientSettingsDto.Tracking.Screenshots.Settings.ProcessBlacklist = [];
            }
        }

        /// <summary>
        /// Returns null when the backup feature override is off, which leaves Features unset.
        /// Otherwise CoreDatabase always comes first and the others follow when enabled, so reports
        /// on and screenshots off gives ["CoreDatabase", "ReportsDatabase"].
        /// </summary>
        string[]? SetBackupFeatures(ClientSettingsPostViewModel viewModel)
        {
            var backupFeatures = new List<BackupFeature>();
            if (viewModel.BackupFeatureOverride == false)
                return null;

            backupFeatures.Add(BackupFeature.CoreDatabase);
            if (viewModel.ReportsDatabaseFeatureEnabled)
                backupFeatures.Add(BackupFeature.ReportsDatabase);
            if (viewModel.ScreenshotsFeatureEnabled)
                backupFeatures.Add(BackupFeature.Screenshots);

            // The features are stored by enum name as strings.
            return backupFeatures.Distinct().Select(d => d.ToString()).ToArray();
        }

        /// <summary>
        /// Shared by Get and GetById: a null itemId selects every profile, otherwise only those
        /// with that id. Profiles are read from a snapshot; no updater is taken.
        /// </summary>
        async Task<ClientSettingsGetViewModel[]> GetClientSettingsViewModelAsync(string? itemId, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditClientSettings);

            var clientSettings = _globalAppSettings.GetSnapshot().GetClientSettings();

            var settings = clientSettings.Profiles?.Where(a => itemId is null || a.Id == itemId).ToArray();
            // A null profile list, an empty one or no match all return an empty array before any
            // users are loaded.
            if (settings is not { Length: > 0 })
                return [];

            // With multitenancy the view models are built against an empty user lookup. Otherwise
            // all users are loaded and keyed by UserId, and ToDictionary throws if two users share
            // an id.
            var users = _multitenancySettings.Enabled ? [] : await _userDatabase.GetAllUsersAsync(cancellationToken);
            var usersByUserIds = users.ToDictionary(a => a.UserId);

            return settings.Select(a => ClientSettingsGetViewModel.CreateFromResult(a, usersByUserIds, a.DiagnosticsSettings))
                    .ToArray();
        }

        /// <summary>
        /// Post calls this only for strategies other than Ask, and stores the returned TagMode by
        /// name. Ask and any value not listed in the switch give null.
        /// </summary>
        TagMode? ConvertToTagModeSettingValue(TagConflictStrategy strategy)
        {
            switch (strategy)
            {
            case TagConflictStrategy.Ask:
                return null;
            case TagConflictStrategy.DoubleTag:
                return TagMode.AlwaysShift;
            case TagConflictStrategy.FillBlanks:
                return TagMode.ShiftForTaggedOnly;
            case TagConflictStrategy.Overwrite:
                return TagMode.Normal;
            }

            return null;
        }
    }
}
