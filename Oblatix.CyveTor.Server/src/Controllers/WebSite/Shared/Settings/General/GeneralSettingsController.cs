/*
 * Serves the web UI's general settings and saves two per-UI preferences. Get asks
 * GeneralSettingsControllerService for a settings object for the current user. It sends that
 * object with an ETag computed from its JSON, and answers 304 with no body when the client already
 * holds that tag. GeneralSettings fills all of its values from one GlobalAppSettings snapshot plus
 * the caller-supplied user, tracker, data and feature inputs. SaveTheme and SaveLeftMenuCollapsed
 * each take an updater, set one value and commit it before the updater is disposed.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Shared.UserSettings.Extensions.Theme;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// Public mutable fields; when the settings snapshot holds none, GeneralSettings falls back to
    /// Untagged selection with a 1-minute snap.
    /// </summary>
    public class DayViewSettings
    {
        public TimelineSelectionType TimelineSelectionType;
        public int TimeSnapInMinutes;
    }

    public class GeneralScreenshotsSettings
    {
        public bool Enabled { get; }

        public GeneralScreenshotsSettings(bool enabled)
        {
            Enabled = enabled;
        }
    }

    /// <summary>
    /// Getter-only properties are fixed by the constructor, while the properties with setters can
    /// still be changed after construction.
    /// </summary>
    public class GeneralSettings
    {
        public DayStartShift ShiftDayStart { get; }
        public System.DayOfWeek FirstDayOfWeek { get; }

        public bool HourFormat24 { get; }
        public string DecimalSeparator { get; }
        public string DateFormat { get; }
        public bool UseDecimalHourFormat { get; }

        public bool ExpectedUserWorkHoursEnabled { get; }
        public double ExpectedUserWorkHours { get; }

        public bool RequiredPresenceEnabled { get; }
        public System.TimeSpan RequiredPresenceFrom { get; }
        public System.TimeSpan RequiredPresenceTo { get; }
        /// <summary>
        /// These two are derived from RequiredPresenceFrom and RequiredPresenceTo and take
        /// ShiftDayStart into account.
        /// </summary>
        public int RequiredPresenceFromInSeconds { get; }
        public int RequiredPresenceToInSeconds { get; }
        public GeneralScreenshotsSettings Screenshots { get; }

        public bool IsOwnTrackerConnected { get; }
        public bool IsOwnTagsTimeline { get; }

        public bool IsAnyDataToShow { get; }
        public bool MultitenancyEnabled { get; }

        public string AuthenticationType { get; }
        public string ChangeEmailUrl { get; }
        public string ChangePasswordUrl { get; }
        public string UserDisplayName { get; }
        public string Username { get; }
        public int UserId { get; }
        public bool IsLicense { get; }
        public string Language { get; set; }
        public string CsvDelimiter { get; set; }
        public string ExportDateFormat { get; set; }
        public bool? DarkTheme { get; set; }
        public bool NoDataModalClosed { get; set; }
        public DayViewSettings DayViewSettings { get; set; }
        public bool IsLeaveApprovalRequired { get; set; }
        public string TimeZone { get; set; }
        public bool AnnualLeaveAllowanceEnabled { get; set; }
        public string[] Features { get; set; }
        public bool IsLeftMenuCollapsed { get; set; }

        public GeneralSettings(GlobalAppSettings globalAppSettings, bool isOwnTrackerConnected,
            bool isOwnTagsTimeline, bool isAnyDataToShow, ServerUser user, string[] features, IMultitenancySettings multitenancySettings)
        {
            // The snapshot is taken once, so every value below is read from the same settings
            // state.
            var sn = globalAppSettings.GetSnapshot();

            var workTime = sn.GetWorkTimeRequiredPresence();
            var expectedWorkHours = sn.GetWorkTimeExpectedWorkHours();

            var dayStart = sn.GetDayStartShift();
            ShiftDayStart = dayStart;
            FirstDayOfWeek = sn.GetGeneralFirstDayOfWeek();

            HourFormat24 = sn.GetDisplayHourFormat() == DisplayHourFormat._24;
            DecimalSeparator = sn.GetDisplayDecimalSeparator();
            DateFormat = sn.GetDisplayDateFormat();
            UseDecimalHourFormat = sn.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;

            ExpectedUserWorkHoursEnabled = expectedWorkHours.Enabled;
            ExpectedUserWorkHours = expectedWorkHours.Hours;

            RequiredPresenceEnabled = workTime.Enabled;
            RequiredPresenceFrom = workTime.StartTimeOfDay.ToTimeSpan();
            RequiredPresenceTo = workTime.EndTimeOfDay.ToTimeSpan();
            // Start and end use different conversion helpers, both given the same day start shift.
            RequiredPresenceFromInSeconds =
                RequiredPresenceFrom.StartTimeSpanToSecondsWithDayStartShift(dayStart);
            RequiredPresenceToInSeconds = RequiredPresenceTo.EndTimeSpanToSecondsWithDayStartShift(dayStart);

            IsOwnTrackerConnected = isOwnTrackerConnected;
            IsOwnTagsTimeline = isOwnTagsTimeline;
            IsAnyDataToShow = isAnyDataToShow;
            NoDataModalClosed = sn.GetNoDataModalClosed();

            MultitenancyEnabled = multitenancySettings.Enabled;
            Screenshots = new GeneralScreenshotsSettings(sn.GetScreenshotsSettings().Enabled);

            AuthenticationType = sn.AuthenticationType();
            UserDisplayName = user.DisplayName;
            Username = user.Username;
            UserId = user.UserId;

            // True only when the deserialized global client settings, their Licensing section and
            // its License are all non-null; a missing level yields false rather than an exception.
            IsLicense = sn.GetClientSettings().DeserializeGlobal()?.Licensing?.License != null;

            Language = sn.GetDisplayLanguage();
            CsvDelimiter = sn.GetExportCsvDelimiter();
            ExportDateFormat = sn.GetExportDateTimeFormat().ToString();
            // Three-state: null while the theme is NotSet, true for Dark, and false for any other
            // set theme such as Light.
            DarkTheme = sn.GetDisplayTheme() != Themes.NotSet
                ? sn.GetDisplayTheme() == Themes.Dark
                : null;
            // Fallback when the snapshot returns null.
            DayViewSettings = sn.GetDayViewSettings() ?? new DayViewSettings()
            {
                TimelineSelectionType = TimelineSelectionType.Untagged,
                TimeSnapInMinutes = 1
            };
            IsLeaveApprovalRequired = sn.GetLeaveApprovalRequired();
            TimeZone = sn.GetGeneralTimeZoneId();
            AnnualLeaveAllowanceEnabled = sn.GetAnnualLeaveAllowanceEnabled();
            Features = features;
            IsLeftMenuCollapsed = sn.GetIsLeftMenuCollapsed();
        }
    }

    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserAccessor _userAccessor;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;

        public GeneralSettingsController(GlobalAppSettings globalAppSettings, IUserAccessor userAccessor,
            GeneralSettingsControllerService generalSettingsControllerService)
        {
            _globalAppSettings = globalAppSettings;
            _userAccessor = userAccessor;
            _generalSettingsControllerService = generalSettingsControllerService;
        }

        /// <summary>
        /// The ETag is the base64 hash of the settings' JSON, wrapped in double quotes as the
        /// header format requires, and it is appended on both the 200 and the 304 path. Identical
        /// settings produce the same tag, so a client that sends it back in If-None-Match gets 304
        /// with no body.
        /// </summary>
        [Authorize]
        [HttpGet()]
        [Route("")]
        public async Task<IActionResult> Get(CancellationToken cancellationToken)
        {
            var userSettings =
                await _generalSettingsControllerService.CreateGeneralSettingsAsync(_userAccessor.User,
                    cancellationToken);

            var etag = $"\"{ObjectExtensions.ToJson(userSettings).GetHashAsBase64String()}\"";
            Response.Headers.Append(HeaderNames.ETag, etag);

            // The comparison is an exact string match against the whole If-None-Match value, so
            // only a header carrying this one tag, quotes included, yields 304.
            return etag == Request.Headers[HeaderNames.IfNoneMatch]
                ? new StatusCodeResult(StatusCodes.Status304NotModified)
                : new ObjectResult(userSettings);
        }

        /// <summary>
        /// Any save writes an explicit Dark or Light, so afterwards the theme is no longer NotSet
        /// and Get reports DarkTheme as true or false instead of null.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("saveTheme")]
        public async Task SaveTheme(bool darkTheme)
        {
            // CancellationToken.None is used both here and for the commit, so the request being
            // aborted does not cancel the read or the write.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            updater.SetDisplayTheme(darkTheme
                ? Themes.Dark
                : Themes.Light);
            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("saveLeftMenuCollapsed")]
        public async Task SaveLeftMenuCollapsed(bool isLeftMenuCollapsed)
        {
            // The updater is taken, set, committed and then disposed by the using declaration, the
            // same sequence SaveTheme follows.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            updater.SetIsLeftMenuCollapsed(isLeftMenuCollapsed);
            await updater.CommitAsync(CancellationToken.None);
        }
    }
}
