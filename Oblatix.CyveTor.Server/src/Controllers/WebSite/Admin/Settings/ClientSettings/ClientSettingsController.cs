/*
 * Manages the client settings profiles kept in the global app settings through an admin web API.
 * Reads take a snapshot and turn each stored profile into a view model, with user ids resolved
 * against the user database. Every write takes an updater from the global app settings and reads
 * the current profile list. It then builds a new list with record `with` copies, hands it back
 * with SetClientSettings and persists it with CommitAsync. Post builds a fresh ClientSettingsDto
 * from the override flags of the submitted form and serializes it to JSON. It patches a few keys,
 * maps usernames to user ids and then inserts or replaces the profile.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayViewSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DayOfWeek = System.DayOfWeek;
using TimeSpan = System.TimeSpan;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings
{
	/// <summary>
	/// Get and Post carry no Route attribute of their own, so they answer on this base route; the
	/// other actions add a sub-path such as toggleEnabled or clone.
	/// </summary>
	[Route("ui-api/clientsettings")]
	public class ClientSettingsController : Controller
	{
		/// <summary>
		/// Source of the stored profiles: GetSnapshot serves the read paths and the Post fallback
		/// values, and the updaters serve every write.
		/// </summary>
		private readonly GlobalAppSettings _globalAppSettings;
		/// <summary>
		/// Looks up Windows accounts for submitted usernames that have no user yet; used only when
		/// the configured authentication type is "Windows" and the process runs on Windows.
		/// </summary>
		private readonly IWindowsUserFinder _windowsUserFinder;
		/// <summary>
		/// Carries the caller's token; every action checks it against Operation.EditClientSettings
		/// before touching settings.
		/// </summary>
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		/// <summary>
		/// Creates or returns server users for Windows accounts found by the finder, so they can be
		/// assigned to a profile.
		/// </summary>
		private readonly IUserService _userService;
		/// <summary>
		/// Lists all server users, both for matching submitted usernames and for resolving profile
		/// user ids on reads.
		/// </summary>
		private readonly IUserDatabase _userDatabase;
        /// <summary>
        /// When Enabled, writes go through the tenant-scoped updater, username-to-id mapping is
        /// skipped (UserIds stays null) and reads pass an empty user map.
        /// </summary>
        private readonly IMultitenancySettings _multitenancySettings;

		public ClientSettingsController(
			GlobalAppSettings globalAppSettings,
			IWindowsUserFinder windowsUserFinder,
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			IUserService userService,
			IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings)
		{
			this._globalAppSettings = globalAppSettings;
			this._windowsUserFinder = windowsUserFinder;
			this._authorizationTokenAccessor = authorizationTokenAccessor;
			this._userService = userService;
			this._userDatabase = userDatabase;
            this._multitenancySettings = multitenancySettings;
		}

		/// <summary>
		/// Gets all client settings.
		/// </summary>
		[Authorize]
		[HttpGet]
		public Task<ClientSettingsGetViewModel[]> Get(CancellationToken cancellationToken)
		{
			// A null item id disables the id filter, so every stored profile is returned.
			return this.GetClientSettingsViewModelAsync(null, cancellationToken);
		}

		/// <summary>
		/// Gets the client setting by id.
		/// </summary>
		[Authorize]
		[HttpGet]
		[Route("getById")]
		public async Task<ClientSettingsGetViewModel> GetById(string guid, CancellationToken cancellationToken)
		{
			// Reuses the list path with an id filter; no match gives an empty array, so the result
			// below is null.
			var items = await GetClientSettingsViewModelAsync(guid, cancellationToken);

			// SingleOrDefault throws InvalidOperationException if two stored profiles share the
			// same id.
			return items.SingleOrDefault();
		}

		/// <summary>
		/// Toggles the client setting enabled.
		/// </summary>
		[Authorize]
		[HttpPost]
		[Route("toggleEnabled")]
		public async Task ToggleEnabled(string guid)
		{
			// An unauthorized caller gets a plain return with no change and no error; Get and Post
			// throw instead through AssertAuthorized.
			if (this._authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings) == false)
			{
				return;
			}

			// The updater is disposed when the method exits, after the commit;
			// CancellationToken.None means the update runs on even if the request is aborted.
			using var updater = this._multitenancySettings.Enabled
				? await this._globalAppSettings.GetUpdaterAsync(CancellationToken.None)
				: await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

			var clientSettings = updater.GetClientSettings();

			// A null Profiles array makes this null as well, so the lookup fails with the
			// exception below.
			var clientSettingsItem = clientSettings.Profiles?.FirstOrDefault(x => x.Id == guid);

			if (clientSettingsItem == null)
			{
				// An unknown id is an error here, while Delete silently ignores one.
				throw new InvalidOperationException("Client settings not found");
			}

			// Records are immutable, so a new array is built in the same order with only the
			// matching item replaced; for example [A enabled, B disabled] toggled on B becomes [A
			// enabled, B enabled].
			clientSettings = clientSettings with
			{
				Profiles = clientSettings.Profiles?.Select(item =>
				{
					if (item.Id != clientSettingsItem.Id)
					{
						return item;
					}

					return clientSettingsItem with { Enabled = !clientSettingsItem.Enabled };
				}).ToArray()
			};

			updater.SetClientSettings(clientSettings);
			// Until this commit the changed list exists only in the updater.
			await updater.CommitAsync(CancellationToken.None);
		}

		/// <summary>
		/// Clones the client settings item.
		/// </summary>
		[Authorize]
		[HttpPost]
		[Route("clone")]
		public async Task Clone(string guid, string name, CancellationToken cancellationToken)
		{
			if (this._authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings) == false)
			{
				return;
			}

			using var updater = this._multitenancySettings.Enabled
				? await this._globalAppSettings.GetUpdaterAsync(CancellationToken.None)
				: await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

			var clientSettings = updater.GetClientSettings();

			var clientSettingsItem = clientSettings.Profiles?.FirstOrDefault(x => x.Id == guid);

			if (clientSettingsItem == null)
			{
				throw new InvalidOperationException("Client settings not found");
			}

			// A fresh random id keeps the clone distinct from its source, whose id lookups
			// elsewhere would otherwise match both.
			var id = Guid.NewGuid();

			// The clone copies the settings content and diagnostics settings, but starts disabled
			// with an empty (not null) user list, so it claims no users.
			clientSettingsItem = new ClientSettingsProfile(id.ToString(), name, Array.Empty<int>(),
				clientSettingsItem.Content, false, clientSettingsItem.DiagnosticsSettings);

			// Profiles is known to be non-null here because the source item was found in it; the
			// clone goes to the end of the list.
			clientSettings = clientSettings with { Profiles = clientSettings.Profiles?.Append(clientSettingsItem).ToArray() };

			updater.SetClientSettings(clientSettings);
			await updater.CommitAsync(CancellationToken.None);
		}

		/// <summary>
		/// Deletes the client setting.
		/// </summary>
		[Authorize]
		[HttpPost]
		[Route("delete")]
		public async Task Delete(string guid)
		{
			if (this._authorizationTokenAccessor.Token.IsAuthorized(Operation.EditClientSettings) == false)
			{
				return;
			}

			using var updater = this._multitenancySettings.Enabled
				? await this._globalAppSettings.GetUpdaterAsync(CancellationToken.None)
				: await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

			var clientSettings = updater.GetClientSettings();

			// Filtering by id drops every profile with that id; an unknown id leaves the list
			// unchanged but still commits, and a null Profiles stays null.
			clientSettings = clientSettings with
			{
				Profiles = clientSettings.Profiles?.Where(x => x.Id != guid).ToArray()
			};

			updater.SetClientSettings(clientSettings);
			await updater.CommitAsync(CancellationToken.None);
		}

		/// <summary>
		/// Posts the specified client settings view model.
		/// </summary>
		[Authorize]
		[HttpPost]
		[SuppressMessage("ReSharper", "ExpressionIsAlwaysNull")]
		public async Task Post([FromBody] ClientSettingsPostViewModel clientSettingsViewModel,
			CancellationToken cancellationToken)
		{
			// Every failure, including a failed authorization check, is passed on to the caller,
			// so a failed save is not reported as a success.
			try
			{
				// Built from scratch on each save: only sections whose override flag is set get
				// values, and the previous content of the profile is not merged in.
				ClientSettingsDto jsonSettings;
				bool isThemePretty;

				// get json settings
				{
					jsonSettings = new ClientSettingsDto();
					// Throws for an unauthorized caller before any stored data is read or written.
					this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditClientSettings);

					// General and Tracking are always created, so the override blocks below can
					// assign into them without null checks.
					jsonSettings.General = new ClientSettingsGeneralDto()
					{
						AllowEditSettings = clientSettingsViewModel.AllowUserSettingsEdit,
						AllowExit = clientSettingsViewModel.AllowExit
					};

					jsonSettings.Tracking = new ClientSettingsTrackingDto()
					{
						AllowOffTheRecord = clientSettingsViewModel.AllowUserOffTheRecord
					};

					// Loaded only when a stored secret must be kept, that is the database password
					// or proxy password without an update. It reads the profile with the submitted
					// Guid from a snapshot and runs it through TransformBackJson before its values
					// are used.
					var clientSettings = new Lazy<ClientSettingsDto>(() =>
					{
						var s = this._globalAppSettings.GetSnapshot().GetClientSettings()
							.DeserializeProfile(clientSettingsViewModel.Guid);

						ClientSettingsTransformer.TransformBackJson(s, false);

						return s;
					});

					// database
					if (clientSettingsViewModel.PasswordOverride)
					{
						// When UpdatePassword is false, the stored forced password is carried over
						// so that editing other fields does not wipe it; with no stored profile it
						// becomes null.
						jsonSettings.Database = new ClientSettingsDatabaseDto
						{
							ForcedPassword = clientSettingsViewModel.UpdatePassword
								? clientSettingsViewModel.Password.Trim()
								: clientSettings.Value?.Database?.ForcedPassword
						};
					}

					// display away
					if (clientSettingsViewModel.ShowAwayViewOverride)
					{
						// Sub-objects are created with ??= only when the first override that needs
						// them is set, so a section with no override stays null and several blocks
						// can share one instance.
						jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
						jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification =
							clientSettingsViewModel.ShowAwayView;
					}

					// screenshots
					if (clientSettingsViewModel.EnableScreenshotsOverride)
					{
						jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
						jsonSettings.Screenshots.Enabled = clientSettingsViewModel.EnableScreenshots;
					}

					// track window titles
					if (clientSettingsViewModel.TrackWindowTitlesOverride)
					{
						jsonSettings.Tracking.TrackWindowTitles = clientSettingsViewModel.TrackWindowTitles;
					}

					// track private browsing
					if (clientSettingsViewModel.TrackPrivateBrowsingOverride)
					{
						jsonSettings.Tracking.TrackPrivateBrowsing = clientSettingsViewModel.TrackPrivateBrowsing;
					}

					// keep UI running when closed
					if (clientSettingsViewModel.KeepUiRunningWhenClosedOverride)
					{
						jsonSettings.General.KeepUiRunningWhenClosed = clientSettingsViewModel.KeepUiRunningWhenClosed;
					}

					// always run minimized
					if (clientSettingsViewModel.AlwaysRunMinimizedOverride)
					{
						jsonSettings.General.AlwaysRunMinimized = clientSettingsViewModel.AlwaysRunMinimized;
					}

					// start when windows starts
					if (clientSettingsViewModel.StartWhenWindowsStartsOverride)
					{
						jsonSettings.General.StartWhenWindowsStarts = clientSettingsViewModel.StartWhenWindowsStarts;
					}

					// process monitor enabled
					if (clientSettingsViewModel.ProcessMonitorEnabledOverride)
					{
						jsonSettings.General.ProcessMonitorEnabled = clientSettingsViewModel.ProcessMonitorEnabled;
					}

					// first day of week
					if (clientSettingsViewModel.FirstDayOfWeekOverride)
					{
						jsonSettings.General.FirstDayOfWeek = clientSettingsViewModel.FirstDayOfWeek;
					}

					// day start shift
					if (clientSettingsViewModel.DayStartShiftOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();
						jsonSettings.Display.DayStartShift = clientSettingsViewModel.DayStartShift;
					}

					// track away with idle time
					if (clientSettingsViewModel.TrackAwayWithIdleTimeOverride)
					{
						// One override flag controls all four idle-related tracking fields
						// together.
						jsonSettings.Tracking.TreatSoundAsActive = clientSettingsViewModel.TreatSoundAsActive;
						jsonSettings.Tracking.TreatMicrophoneAsActive =
							clientSettingsViewModel.TreatMicrophoneAsActive;
						jsonSettings.Tracking.AwayWhenInactiveFor = clientSettingsViewModel.AwayWhenInactiveFor;
						jsonSettings.Tracking.ObserveApplicationPreventingSleep =
							clientSettingsViewModel.ObserveApplicationPreventingSleep;
					}

					// minimal activity duration
					if (clientSettingsViewModel.MinActivityDurationOverride)
					{
						jsonSettings.Tracking.MinActivityDuration = clientSettingsViewModel.MinActivityDuration;
					}

					// track favicons
					if (clientSettingsViewModel.TrackFaviconsOverride)
					{
						jsonSettings.Tracking.TrackFavicons = clientSettingsViewModel.TrackFavicons;
					}

					// show tray icon
					if (clientSettingsViewModel.ShowTrayIconOverride)
					{
						jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
						jsonSettings.PrivacyAndNotifications.ShowTrayIcon = clientSettingsViewModel.ShowTrayIcon;
					}

					// show away view when sopwatch is running
					if (clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunningOverride)
					{
						jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
						jsonSettings.PrivacyAndNotifications.ShowAwayViewIfStopwatchIsRunning =
							clientSettingsViewModel.ShowAwayViewIfStopwatchIsRunning;
					}

					// show away view always after unlock
					if (clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlockOverride)
					{
						jsonSettings.Tracking.ShowAwayViewAlwaysAfterUnlock =
							clientSettingsViewModel.ShowAwayViewAlwaysAfterUnlock;
					}

					// login required
					if (clientSettingsViewModel.LoginRequiredOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
						jsonSettings.Tagging.LoginRequired = clientSettingsViewModel.LoginRequired;
					}

					// login reminder interval
					if (clientSettingsViewModel.ReminderIntervalOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
						jsonSettings.Tagging.ReminderInterval = clientSettingsViewModel.ReminderInterval;
					}

					// track on close
					if (clientSettingsViewModel.TrackOnCloseOverride)
					{
						jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
						jsonSettings.PrivacyAndNotifications.TrackOnClose = clientSettingsViewModel.TrackOnClose;
					}

					// lock on close
					if (clientSettingsViewModel.LockOnCloseOverride)
					{
						jsonSettings.PrivacyAndNotifications ??= new ClientSettingsPrivacyAndNotificationsDto();
						jsonSettings.PrivacyAndNotifications.LockOnClose = clientSettingsViewModel.LockOnClose;
					}

					// tooltip display
					if (clientSettingsViewModel.TooltipDisplayOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.TooltipDisplay =
							clientSettingsViewModel.TooltipDisplay;
					}

					// capture mode
					if (clientSettingsViewModel.CaptureModeOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.CaptureMode = clientSettingsViewModel.CaptureMode;
					}

					// interval
					if (clientSettingsViewModel.IntervalOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.Interval = clientSettingsViewModel.Interval;
					}

					// format
					if (clientSettingsViewModel.FormatOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.Format = clientSettingsViewModel.Format;
					}

					// resolution scale
					if (clientSettingsViewModel.ResolutionScaleOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.ResolutionScale =
							clientSettingsViewModel.ResolutionScale;
					}

					// quality
					if (clientSettingsViewModel.QualityOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.Quality = clientSettingsViewModel.Quality;
					}

					// do not observe application change
					if (clientSettingsViewModel.DoNotObserveApplicationChangeOverride)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();
						jsonSettings.Tracking.Screenshots.Settings.DoNotObserveApplicationChange =
							clientSettingsViewModel.DoNotObserveApplicationChange;
					}

					// This field is written only when the value is false; when it is true the
					// field is left unset.
					if (!clientSettingsViewModel.AllowDeleteTrackedDataAndScreenshots)
					{
						jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
						jsonSettings.Tracking.AllowDeleteTrackedDataAndScreenshots =
							clientSettingsViewModel.AllowDeleteTrackedDataAndScreenshots;
					}

					// environment dir size
					if (clientSettingsViewModel.MaxEnvironmentDirSizeOverride)
					{
						jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
						jsonSettings.Screenshots.MaxEnvironmentDirSize =
							clientSettingsViewModel.MaxEnvironmentDirSize;
					}

					// screenshots dir
					if (clientSettingsViewModel.ScreenshotsDirOverride)
					{
						jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
						jsonSettings.Screenshots.Dir = clientSettingsViewModel.ScreenshotsDir;
					}

					// keep days
					if (clientSettingsViewModel.KeepDaysOverride)
					{
						jsonSettings.Screenshots ??= new ClientSettingsScreenshotsDto();
						jsonSettings.Screenshots.KeepDays = clientSettingsViewModel.KeepDays;
					}

					// backup
					jsonSettings.ScheduledBackup = new ClientSettingsScheduledBackupDto
					{
						Features = this.SetBackupFeatures(clientSettingsViewModel)
					};

					// ScheduledBackup is always created, while its Features stay null unless
					// BackupFeatureOverride is set (see SetBackupFeatures).
					if (clientSettingsViewModel.EnableBackupOverride)
					{
						jsonSettings.ScheduledBackup.Enabled = clientSettingsViewModel.EnableBackup;
					}

					if (clientSettingsViewModel.BackupScheduleOverride)
					{
						// A daily backup stores only the time of day; a weekly one stores the day
						// and takes its time from TimeOfWeek into the same TimeOfDay field. The
						// daily case also gets dayOfWeek written explicitly when the JSON is
						// saved.
						if (clientSettingsViewModel.DailyBackup)
						{
							jsonSettings.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfDay;
						}
						else
						{
							jsonSettings.ScheduledBackup.DayOfWeek = clientSettingsViewModel.DayOfWeek;
							jsonSettings.ScheduledBackup.TimeOfDay = clientSettingsViewModel.TimeOfWeek;
						}
					}

					if (clientSettingsViewModel.FileNameOverride)
					{
						jsonSettings.ScheduledBackup.FileName = clientSettingsViewModel.FileName;
					}

					if (clientSettingsViewModel.FolderOverride)
					{
						jsonSettings.ScheduledBackup.Folder = clientSettingsViewModel.Folder;
					}

					if (clientSettingsViewModel.KeepCountOverride)
					{
						// Keeping all backups is stored as 0; for example KeepCountAll true with
						// KeepCount 5 gives 0, and KeepCountAll false gives 5.
						jsonSettings.ScheduledBackup.KeepCount = clientSettingsViewModel.KeepCountAll
							? 0
							: clientSettingsViewModel.KeepCount;
					}

					// export date time format
					if (clientSettingsViewModel.ExportDateTimeFormatOverride)
					{
						jsonSettings.Export ??= new ClientSettingsExportDto();
						jsonSettings.Export.DateTimeFormat = clientSettingsViewModel.ExportDateTimeFormat;
					}

					// statistics time span format
					if (clientSettingsViewModel.StatisticsTimeSpanFormatOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();
						jsonSettings.Display.StatisticsTimeSpanFormat =
							clientSettingsViewModel.StatisticsTimeSpanFormat;
					}

					// day summary time span format
					if (clientSettingsViewModel.DaySummaryTimeSpanFormatOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();
						jsonSettings.Display.DaySummaryTimeSpanFormat =
							clientSettingsViewModel.DaySummaryTimeSpanFormat;
					}

					// show overnight inactivity
					if (clientSettingsViewModel.ShowOvernightInactivityOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();
						jsonSettings.Tracking.ShowOvernightInactivity =
							clientSettingsViewModel.ShowOvernightInactivity;
					}

					// snap period
					if (clientSettingsViewModel.SnapPeriodOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();
						jsonSettings.Display.SnapPeriod = clientSettingsViewModel.SnapPeriod;
					}

					// theme
					isThemePretty = false;
					// When the theme helper returns null for the submitted name, isThemePretty
					// records it so that display.themeName is written explicitly during save; the
					// legacy Theme field is set in every case.
					if (clientSettingsViewModel.ThemeOverride)
					{
						jsonSettings.Display ??= new ClientSettingsDisplayDto();

						jsonSettings.Display.ThemeName =
							ClientSettingsThemeHelper.FormatThemNameFromThemeSetting(clientSettingsViewModel
								.ThemeName);

						if (jsonSettings.Display.ThemeName == null)
						{
							isThemePretty = true;
						}

						jsonSettings.Display.Theme =
							ClientSettingsThemeHelper.FormatLegacyThemeFromThemeName(clientSettingsViewModel
								.ThemeName);
					}

					// remeber zoom range
					if (clientSettingsViewModel.RememberZoomRangeOverride)
					{
						jsonSettings.DayView ??= new ClientSettingsDayViewDto();
						jsonSettings.DayView.Zoom ??= new ClientSettingsZoomDto();
						jsonSettings.DayView.Zoom.RememberRange = clientSettingsViewModel.RememberZoomRange;
					}

					// show notes on summary
					if (clientSettingsViewModel.ShowNotesOnSummaryOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
						jsonSettings.Tagging.ShowNotesOnSummary = clientSettingsViewModel.ShowNotesOnSummary;
					}

					// stop stopwatch on app exit
					if (clientSettingsViewModel.StopStopwatchOnAppExitOverride)
					{
						jsonSettings.Stopwatch ??= new ClientSettingsStopwatchDto();
						jsonSettings.Stopwatch.StopOnAppExit = clientSettingsViewModel.StopStopwatchOnAppExit;
					}

					// default billable
					if (clientSettingsViewModel.DefaultBillableOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();

						// Billable makes the Billable label the default; otherwise an empty array
						// is stored, which explicitly sets no default labels rather than leaving
						// the field unset.
						if (clientSettingsViewModel.DefaultBillable)
						{
							jsonSettings.Tagging.DefaultLabels = new[] { TagLabels.Billable };
						}
						else
						{
							jsonSettings.Tagging.DefaultLabels = Array.Empty<string>();
						}
					}

					// recent tags count
					if (clientSettingsViewModel.RecentTagsCountOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
						jsonSettings.Tagging.RecentTagsCount = clientSettingsViewModel.RecentTagsCount;
					}

					// show notes on recent tags
					if (clientSettingsViewModel.ShowNotesOnRecentTagsOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();
						jsonSettings.Tagging.ShowNotesOnRecentTags = clientSettingsViewModel.ShowNotesOnRecentTags;
					}

					// tag conflict strategy
					if (clientSettingsViewModel.TagConflictStrategyOverride)
					{
						jsonSettings.Tagging ??= new ClientSettingsTaggingDto();

						// Concrete strategies are stored as the TagMode name. Ask stores no
						// strategy, marks the field with "forbid", and has
						// tagging.tagConflictStrategy written explicitly during save.
						if (clientSettingsViewModel.TagConflictStrategy != TagConflictStrategy.Ask)
						{
							jsonSettings.Tagging.TagConflictStrategy =
								this.ConvertToTagModeSettingValue(clientSettingsViewModel.TagConflictStrategy)
									.ToString();
						}
						else
						{
							jsonSettings.Tagging._overrideTagConflictStrategy = "forbid";
						}
					}

					// tracking schedule
					this.ParseJsonTrackingSchedule(
						jsonSettings,
						clientSettingsViewModel.TrackingScheduleOverride,
						clientSettingsViewModel.TrackingScheduleWeekdays,
						clientSettingsViewModel.TrackingScheduleFrom,
						clientSettingsViewModel.TrackingScheduleTo);

					// tracking lists
					this.ParseJsonTrackingLists(
						jsonSettings,
						clientSettingsViewModel.ApplicationTrackingOverride,
						clientSettingsViewModel.ApplicationTracking,
						clientSettingsViewModel.ApplicationsList,
						clientSettingsViewModel.WebsiteTrackingOverride,
						clientSettingsViewModel.WebSiteTracking,
						clientSettingsViewModel.WebSitesList,
						clientSettingsViewModel.DocumentTrackingOverride,
						clientSettingsViewModel.DocumentTracking,
						clientSettingsViewModel.DocumentsList,
						clientSettingsViewModel.TitleTrackingOverride,
						clientSettingsViewModel.TitleTracking,
						clientSettingsViewModel.TitlesList,
						clientSettingsViewModel.ScreenshotsTrackingOverride,
						clientSettingsViewModel.ScreenshotsTracking,
						clientSettingsViewModel.ScreenshotList);

					// check for new version of CyveTor
					if (clientSettingsViewModel.CheckForNewVersionOverride)
					{
						jsonSettings.AutomaticVersionCheck ??= new ClientSettingsAutomaticVersionCheckDto();
						jsonSettings.AutomaticVersionCheck.Enabled = clientSettingsViewModel.CheckForNewVersion;
					}

					// proxy authentication
					if (clientSettingsViewModel.ProxyAuthenticationOverride)
					{
						jsonSettings.Connection ??= new ClientSettingsConnectionDto();
						jsonSettings.Connection.Proxy ??= new ClientSettingsConnectionProxyDto();

						// Enabling stores the username and keeps the stored proxy password unless
						// an update was requested; disabling clears both values.
						if (clientSettingsViewModel.ProxyAuthenticationEnable)
						{
							jsonSettings.Connection.Proxy.Username
								= clientSettingsViewModel.ProxyAuthenticationUsername;

							jsonSettings.Connection.Proxy.Password =
								clientSettingsViewModel.UpdateProxyAuthenticationPassword
									? clientSettingsViewModel.ProxyAuthenticationPassword
									: clientSettings.Value?.Connection?.Proxy?.Password;
						}
						else
						{
							jsonSettings.Connection.Proxy.Username = null;
							jsonSettings.Connection.Proxy.Password = null;
						}
					}

					ClientSettingsServerDto server;

					// server
					{
						// The server section is built apart from jsonSettings and attached only
						// after TransformJson has run, so the transform never sees it.
						server = new ClientSettingsServerDto();

						// timelines
						var timelines = new List<ClientSettingsServerTimelineDto>();

						if (clientSettingsViewModel.PublishTagTimeline)
						{
							// Only the tags timeline gets Home "server"; the others have a null
							// Home. The array follows the order of these checks.
							timelines.Add(new ClientSettingsServerTimelineDto { Home = "server", SchemaName = "CyveTor/Tags" });
						}

						if (clientSettingsViewModel.PublishAutoTagTimeline)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/AutoTags" });
						}

						if (clientSettingsViewModel.PublishComputerUsageTimeline)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/ComputerUsage" });
						}

						if (clientSettingsViewModel.PublishApplicationsTimeline)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Applications" });
						}

						if (clientSettingsViewModel.PublishDocumentsTimeline)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Documents" });
						}

						if (clientSettingsViewModel.PublishLocations)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/Locations" });
						}

						if (clientSettingsViewModel.PublishPhoneCalls)
						{
							timelines.Add(new ClientSettingsServerTimelineDto { Home = null, SchemaName = "CyveTor/PhoneCalls" });
						}

						server.Timelines = timelines.ToArray();

						// Screenshot publishing and blurring need at least one activity timeline;
						// for example PublishScreenshots true with only the tags timeline
						// published still stores false.
						var publishingActivities =
							clientSettingsViewModel.PublishComputerUsageTimeline ||
							clientSettingsViewModel.PublishApplicationsTimeline ||
							clientSettingsViewModel.PublishDocumentsTimeline;

						// screenshots
						if (publishingActivities && clientSettingsViewModel.PublishScreenshots)
						{
							server.PublishScreenshots = true;
						}
						else
						{
							server.PublishScreenshots = false;
						}

						// These "allow" markers are set only when the user may change the setting;
						// otherwise the override field stays unset.
						if (clientSettingsViewModel.UserCanChangePublishScreenshotsSetting)
						{
							server._overridePublishScreenshots = "allow";
						}

						// blur screenshots
						if (publishingActivities && clientSettingsViewModel.BlurScreenshots)
						{
							server.BlurScreenshots = true;
						}
						else
						{
							server.BlurScreenshots = false;
						}

						// interval
						if (int.TryParse(clientSettingsViewModel.PublishInterval, out var pi))
						{
							// A non-numeric or empty interval leaves SyncInterval at its default
							// instead of failing the request.
							server.SyncInterval = pi;
						}

						if (clientSettingsViewModel.UserCanChangePublishSettings)
						{
							server._overrideTimelines = "allow";
						}

						// allow sync pause
						if (!clientSettingsViewModel.AllowSyncPause)
						{
							// Written only when pause is disallowed; when it is allowed the field
							// is left unset.
							server.AllowSyncPause = clientSettingsViewModel.AllowSyncPause;
						}
					}

					// transform json settings
					ClientSettingsTransformer.TransformJson(jsonSettings);

					// Set after TransformJson, together with Server, so that neither the "forbid"
					// marker nor the server section passes through the transform.
					jsonSettings._override = "forbid";

					jsonSettings.Server = server;
				}

				// save client settings
				{
					// update app settings
					using var updater = this._multitenancySettings.Enabled
						? await this._globalAppSettings.GetUpdaterAsync(CancellationToken.None)
						: await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

					// The DTO is serialized once and wrapped so that individual keys can be set by
					// dotted path; each Update returns a new instance, which is why the result is
					// reassigned.
					DynamicSettings settings = new(
						JsonConvert.SerializeObject(jsonSettings, JsonSettings.Default));

					// In the daily case the DTO never assigned ScheduledBackup.DayOfWeek, so its
					// current value is written explicitly under scheduledBackup.dayOfWeek.
					var isDiffDayOfWeekInBackup =
						clientSettingsViewModel != null && clientSettingsViewModel.DailyBackup &&
						clientSettingsViewModel.BackupScheduleOverride;

					if (isDiffDayOfWeekInBackup)
					{
						settings = settings.Update("scheduledBackup.dayOfWeek", jsonSettings.ScheduledBackup!.DayOfWeek);
					}

					var strategyUseClientSetting =
						clientSettingsViewModel != null && clientSettingsViewModel.TagConflictStrategy ==
						TagConflictStrategy.Ask && clientSettingsViewModel.TagConflictStrategyOverride;

					if (strategyUseClientSetting)
					{
						// In the Ask case Tagging.TagConflictStrategy was never assigned, so its
						// current value is written explicitly under the tagging key.
						settings = settings.Update("tagging.tagConflictStrategy",
							jsonSettings.Tagging!.TagConflictStrategy);
					}

					if (isThemePretty)
					{
						settings = settings.Update("display.themeName", jsonSettings.Display!.ThemeName);
					}

					// Reads the list held by the updater, not the snapshot used for the password
					// fallbacks.
					var clientSettings = updater.GetClientSettings();

					// A null Guid marks a new profile, which gets a fresh random id.
					var id = clientSettingsViewModel.Guid ?? Guid.NewGuid().ToString();

					// A missing Enabled flag counts as false, and blank diagnostics settings are
					// stored as null.
					var clientSettingsItem = new ClientSettingsProfile(
						id,
						clientSettingsViewModel.Name,
						await this.TransformUsernamesToUserIds(clientSettingsViewModel.Users, cancellationToken),
						settings.Serialize(),
						clientSettingsViewModel.Enabled.GetValueOrDefault(),
						string.IsNullOrWhiteSpace(clientSettingsViewModel.DiagnosticsSettings)
							? null
							: clientSettingsViewModel.DiagnosticsSettings);

					// Drops user ids that another profile already lists; for example, with another
					// profile holding [3, 4], a submitted [2, 3] becomes [2].
					clientSettingsItem = this.RemoveAlreadyUsedUserIds(clientSettings, clientSettingsItem);

					var currentItem =
						clientSettings.Profiles?.FirstOrDefault(x => x.Id == clientSettingsViewModel.Guid);

					// If the profile has a null user list and any other profile also has one, the
					// method returns without saving.
					if (clientSettingsItem.UserIds == null && (clientSettings.Profiles?.FirstOrDefault(x =>
						        x.Id != clientSettingsItem.Id && x.UserIds == null)) != null)
					{
						return;
					}
					else if (currentItem != null)
					{
						// An existing profile is replaced in place, keeping its position in the
						// list.
						clientSettings = clientSettings with
						{
							Profiles = clientSettings.Profiles?.Select(i =>
							{
								if (i.Id == clientSettingsItem.Id)
								{
									return clientSettingsItem;
								}

								return i;
							}).ToArray()
						};
					}
					else
					{
						// A new profile starts the list when Profiles is null, and is otherwise
						// appended at the end.
						if (clientSettings.Profiles == null)
						{
							clientSettings = clientSettings with
							{
								Profiles = new[] { clientSettingsItem }
							};
						}
						else
						{
							clientSettings = clientSettings with
							{
								Profiles = clientSettings.Profiles.Append(clientSettingsItem).ToArray()
							};
						}
					}

					updater.SetClientSettings(clientSettings);

					// Post, ToggleEnabled, Clone and Delete all pick the tenant-scoped updater when
					// multitenancy is enabled and the global one otherwise.
					await updater.CommitAsync(CancellationToken.None);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns null when no names were given or multitenancy is on, an empty array for an empty
		/// list, and otherwise the ids of matching users. Outside Windows authentication unknown
		/// names are dropped. With Windows authentication unmatched names are resolved as Windows
		/// accounts and created through the user service; for example ["Ann", "bob"] against a
		/// database holding only "ann" gives just Ann's id outside Windows authentication.
		/// </summary>
		private async Task<int[]?> TransformUsernamesToUserIds(string[]? parsedUsernames,
			CancellationToken cancellationToken)
		{
            if (parsedUsernames == null || this._multitenancySettings.Enabled)
			{
				return null;
			}

			if (parsedUsernames.Any() == false)
			{
				return Array.Empty<int>();
			}

			// All users are loaded and matched in memory, ignoring case.
			var existingUsers = (await this._userDatabase.GetAllUsersAsync(cancellationToken))
				.Where(a => parsedUsernames.Any(p => a.Username.Equals(p, StringComparison.OrdinalIgnoreCase)))
				.ToArray();

			var authenticationType = this._globalAppSettings.GetSnapshot().AuthenticationType();

			if (authenticationType != "Windows")
			{
				var userIds = existingUsers
					.Select(u => u.UserId)
					.ToArray();

				return userIds;
			}

			// Submitted names that Except does not find among the existing usernames are looked up
			// as Windows accounts, and names the finder cannot resolve are skipped. On a
			// non-Windows OS no lookup happens.
			var userSources = OperatingSystem.IsWindows()
				? parsedUsernames.Except(existingUsers.Select(x => x.Username).Distinct(StringComparer.OrdinalIgnoreCase))
					.Select(this._windowsUserFinder.Find)
					.Where(u => u != null)
					.Cast<IUserSource>()
					.ToArray()
				: Array.Empty<IUserSource>();

			var newUsers = await this._userService.GetOrCreateUsersAsync(userSources, cancellationToken);

			// Union removes repeats under the default equality of the user type before the ids are
			// taken.
			var users = existingUsers.Union(newUsers);

			return users.Select(u => u.UserId).ToArray();
		}

		/// <summary>
		/// Filters the profile's user ids against every other profile's ids. Null or empty lists
		/// come back unchanged, and a null Profiles array excludes nothing. Except also removes
		/// repeats within the list, so [2, 2, 3] minus [3] gives [2].
		/// </summary>
		private ClientSettingsProfile RemoveAlreadyUsedUserIds(Oblatix.CyveTor.Server.ClientSettings.ClientSettings clientSettings,
			ClientSettingsProfile clientSettingsProfile)
		{
			if (clientSettingsProfile.UserIds == null || clientSettingsProfile.UserIds.Count <= 0)
			{
				return clientSettingsProfile;
			}

			clientSettingsProfile = clientSettingsProfile with
			{
				UserIds = clientSettingsProfile.UserIds?
					.Except(clientSettings.Profiles?
						.Where(x => x.Id != clientSettingsProfile.Id &&
						            x.UserIds != null)
						.SelectMany(x => x.UserIds ?? Array.Empty<int>()) ??
					            Array.Empty<int>())
					.ToArray()
			};

			return clientSettingsProfile;
		}

		private string[] SplitTrackingList(string trackingList)
		{
			// Null text yields an empty array, and each kept line is trimmed; for example "a", an
			// empty line and " b " give ["a", "b"].
			return trackingList?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
				.ToArray() ?? Array.Empty<string>();
		}

		private void ParseJsonTrackingSchedule(
			ClientSettingsDto jsonSettings,
			bool trackingScheduleEnabled,
			string[] trackingScheduleWeekdays,
			string trackingScheduleFrom,
			string trackingScheduleTo)
		{
			// With the schedule override off, or no weekdays sent, the Schedule section is left
			// unset.
			if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
			{
				return;
			}

			// TimeSpan.Parse and int.Parse throw on malformed input, and the Post request then
			// fails without saving. The times are written back as "hh:mm", for example "08:30".
			var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
			var trackTo = TimeSpan.Parse(trackingScheduleTo);

			// Each weekday string becomes an int, and every day gets the same single window; for
			// example ["1", "2"] with "8:30" and "17:00" gives two days, each 08:30 to 17:00.
			jsonSettings.Tracking.Schedule = new ClientSettingsTrackingScheduleDto
			{
				Days = trackingScheduleWeekdays.Select(x => new ClientSettingsTrackingScheduleDayDto
				{
					DayOfWeek = int.Parse(x),
					TrackingEnabled = new[]
					{
						new ClientSettingsTrackingScheduleDayTrackingEnabledDto
						{
							StartTimeOfDay = $"{trackFrom:hh\\:mm}",
							EndTimeOfDay = $"{trackTo:hh\\:mm}"
						}
					}
				}).ToArray()
			};
		}

		private void ParseJsonTrackingLists(
			ClientSettingsDto jsonSettings,
			bool applicationTrackingOverride,
			string applicationTracking,
			string applicationsList,
			bool websiteTrackingOverride,
			string webSiteTracking,
			string webSitesList,
			bool documentTrackingOverride,
			string documentTracking,
			string documentsList,
			bool titleTrackingOverride,
			string titleTracking,
			string titlesList,
			bool screenshotsTrackingOverride,
			string screenshotsTracking,
			string screenshotList)
		{
			// application tracking
			if (applicationTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();

				// "only" sets the allow list, "except" the block list, and "all" an empty block
				// list; any other value leaves both lists unset, though TrackingLists has already
				// been created. The same rules apply to each category below.
				switch (applicationTracking)
				{
					case "only":
						jsonSettings.Tracking.TrackingLists.ProcessWhitelist = this.SplitTrackingList(applicationsList);
						break;
					case "except":
						jsonSettings.Tracking.TrackingLists.ProcessBlacklist = this.SplitTrackingList(applicationsList);
						break;
					case "all":
						jsonSettings.Tracking.TrackingLists.ProcessBlacklist = Array.Empty<string>();
						break;
				}
			}

			// website tracking
			if (websiteTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();

				switch (webSiteTracking)
				{
					case "only":
						jsonSettings.Tracking.TrackingLists.WebsiteWhitelist = this.SplitTrackingList(webSitesList);
						break;
					case "except":
						jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = this.SplitTrackingList(webSitesList);
						break;
					case "all":
						jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = Array.Empty<string>();
						break;
				}
			}

			// document tracking
			if (documentTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();

				switch (documentTracking)
				{
					case "only":
						jsonSettings.Tracking.TrackingLists.DocumentWhitelist = this.SplitTrackingList(documentsList);
						break;
					case "except":
						jsonSettings.Tracking.TrackingLists.DocumentBlacklist = this.SplitTrackingList(documentsList);
						break;
					case "all":
						jsonSettings.Tracking.TrackingLists.DocumentBlacklist = Array.Empty<string>();
						break;
				}
			}

			// title tracking
			if (titleTrackingOverride)
			{
				jsonSettings.Tracking.TrackingLists ??= new ClientSettingsTrackingTrackingListDto();

				switch (titleTracking)
				{
					case "only":
						jsonSettings.Tracking.TrackingLists.TitleWhitelist = this.SplitTrackingList(titlesList);
						break;
					case "except":
						jsonSettings.Tracking.TrackingLists.TitleBlacklist = this.SplitTrackingList(titlesList);
						break;
					case "all":
						jsonSettings.Tracking.TrackingLists.TitleBlacklist = Array.Empty<string>();
						break;
				}
			}

			// screenshot tracking
			if (screenshotsTrackingOverride)
			{
				// Screenshot lists live under Tracking.Screenshots.Settings instead of
				// TrackingLists.
				jsonSettings.Tracking.Screenshots ??= new ClientSettingsTrackingScreenshotsDto();
				jsonSettings.Tracking.Screenshots.Settings ??= new ClientSettingsTrackingScreenshotsSettingsDto();

				switch (screenshotsTracking)
				{
					case "only":
						jsonSettings.Tracking.Screenshots.Settings.ProcessWhitelist =
							this.SplitTrackingList(screenshotList);
						break;
					case "except":
						jsonSettings.Tracking.Screenshots.Settings.ProcessBlacklist =
							this.SplitTrackingList(screenshotList);
						break;
					case "all":
						jsonSettings.Tracking.Screenshots.Settings.ProcessBlacklist = Array.Empty<string>();
						break;
				}
			}
		}

		/// <summary>
		/// Returns null when the feature override is off; otherwise the core database always comes
		/// first, followed by the enabled optional features, stored as enum names such as
		/// ["CoreDatabase", "Screenshots"].
		/// </summary>
		private string[]? SetBackupFeatures(ClientSettingsPostViewModel clientSettingsViewModel)
		{
			List<BackupFeature> features = new List<BackupFeature>();

			if (clientSettingsViewModel.BackupFeatureOverride)
			{
				features.Add(BackupFeature.CoreDatabase);

				if (clientSettingsViewModel.ReportsDatabaseFeatureEnabled)
				{
					features.Add(BackupFeature.ReportsDatabase);
				}

				if (clientSettingsViewModel.ScreenshotsFeatureEnabled)
				{
					features.Add(BackupFeature.Screenshots);
				}

				return features.Distinct().Select(x => x.ToString()).ToArray();
			}

			return null;
		}

		private async Task<ClientSettingsGetViewModel[]> GetClientSettingsViewModelAsync(string? itemId,
			CancellationToken cancellationToken)
		{
			// Throws for an unauthorized caller, so Get and GetById fail rather than returning
			// data.
			this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditClientSettings);

			var clientSettings = this._globalAppSettings.GetSnapshot().GetClientSettings();

			// A null Profiles array, or no match for the id, falls through to the empty result
			// below.
			var items = clientSettings.Profiles?.Where(i => itemId == null || i.Id == itemId).ToArray();

			if (items == null || items.Any() == false)
			{
				return Array.Empty<ClientSettingsGetViewModel>();
			}

			// With multitenancy on, no users are loaded, so an empty map is passed and profile
			// user ids are not resolved against the database.
			var users = this._multitenancySettings.Enabled
				? Array.Empty<ServerUser>()
				: (await this._userDatabase.GetAllUsersAsync(cancellationToken));

			// ToDictionary throws if two users share the same UserId.
			var usersByUserIds = users.ToDictionary(u => u.UserId);

			return items.Select(i =>
				ClientSettingsGetViewModel.CreateFromResult(i, usersByUserIds, i.DiagnosticsSettings)).ToArray();
		}

		/// <summary>
		/// Maps the three concrete strategies to TagMode values, and Ask or any unlisted value to
		/// null. Post never passes Ask, but a null result would turn into an empty string through
		/// ToString on the nullable value.
		/// </summary>
		private TagMode? ConvertToTagModeSettingValue(TagConflictStrategy tagConflictStrategy)
		{
			switch (tagConflictStrategy)
			{
				case TagConflictStrategy.Ask:
					return null;
				case TagConflictStrategy.DoubleTag:
					return TagMode.DoubleTag;
				case TagConflictStrategy.FillBlanks:
					return TagMode.FillBlanks;
				case TagConflictStrategy.Overwrite:
					return TagMode.Overwrite;
				default:
					return null;
			}
		}
	}
}
