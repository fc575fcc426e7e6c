/*
 * Serves the admin UI's general-settings HTTP endpoints: display and export formats, work time,
 * per-owner custom work time, the default server role, the password policy and a few UI flags.
 * Reads take a snapshot from GlobalAppSettings. Writes get an updater, call its setters, then call
 * CommitAsync, and the using declaration disposes the updater when the action ends. Most write
 * actions pick the updater by the multitenancy flag: GetUpdaterAsync when it is enabled, the
 * global-scope updater otherwise. Custom work-time edits go through ModifyCustomWorkTimes and
 * SetCustomWorkTime, which merge the submitted rows into the list read from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;

/// <summary>
/// Every action carries [Authorize], so an authenticated caller is needed. Most actions also check
/// a specific Operation on the authorization token before they read or write anything.
/// </summary>
[Route("ui-api/generalSettings")]
public class GeneralSettingsController : Controller
{
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    /// <summary>
    /// Source of both read snapshots and write updaters for every action here.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserAccessor _userAccessor;
    private readonly LanguagesEnumerator _languagesEnumerator;
    /// <summary>
    /// Builds the general-settings model and the time-zone list that the work-time and time-zone
    /// endpoints return.
    /// </summary>
    private readonly GeneralSettingsControllerService _generalSettingsControllerService;

    public GeneralSettingsController(IUserDatabase userDatabase,
                                     IAuthorizationTokenAccessor authorizationTokenAccessor,
                                     IMultitenancySettings multitenancySettings,
                                     GlobalAppSettings globalAppSettings,
                                     IUserAccessor userAccessor,
                                     LanguagesEnumerator languagesEnumerator,
                                     GeneralSettingsControllerService generalSettingsControllerService)
    {
        _userDatabase = userDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _globalAppSettings = globalAppSettings;
        _userAccessor = userAccessor;
        _languagesEnumerator = languagesEnumerator;
        _generalSettingsControllerService = generalSettingsControllerService;
    }

    /// <summary>
    /// Needs only authentication, with no Operation check. It reports the effective server URL and
    /// whether the current settings allow it to be changed, which Post checks again before writing
    /// a URL.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getSettingsUIData")]
    public ServerSettingsViewModel GetSettingsUIData()
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var uiData = new ServerSettingsViewModel()
        {
            ServerUrl = settingsSnapshot.GetActualServerUrl(),
            IsServerUrlEditable = settingsSnapshot.CanUpdateServerUrl()
        };
        return uiData;
    }

    [Authorize]
    [HttpGet]
    [Route("getLanguages")]
    public LanguageModel[] GetLanguages()
    {
        return _languagesEnumerator.GetAllLanguages();
    }

    /// <summary>
    /// Gated by EditWorktimeSettings, the same operation that the work-time save endpoints check.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getWorkTime")]
    public async Task<WorkTimeSettingsViewModel> GetWorkTime(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        // With multitenancy enabled, only the calling user is listed. Otherwise every user in the
        // database is loaded, and the token is passed to that query.
        var users = _multitenancySettings.Enabled
            ? [ _userAccessor.User ]
            : (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToArray();

        var vm = new WorkTimeSettingsViewModel();
        vm.Settings = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_userAccessor.User, cancellationToken);
        // Users are sorted by DisplayName so the UI list has a stable order.
        vm.Users = users.Select(u => new WorkTimeUser(u)).OrderBy(x => x.DisplayName).ToArray();
        vm.ActiveTimeSettings = new WortTimeActiveTimeSettings(settingsSnapshot.GetWorkTimeActiveTime());
        vm.CustomWorkTimeSettings =
            settingsSnapshot.GetWorkTimeCustomWorkTime().Select(s => new WorkTimeCustomWorkTimeSettings(s)).ToArray();
        return vm;
    }

    [Authorize]
    [HttpGet]
    [Route("getTimeZones")]
    public async Task<TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken)
    {
        var timeZones = await _generalSettingsControllerService.GetTimeZones(cancellationToken);
        return timeZones;
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task Post(string? serverUrl, string language, bool sendErrorReports, int firstDayOfWeek, bool hourFormat24, string dateFormat, string decimalSeparator, bool usersCanRenameTimeline, bool usersCanDeleteTimeline, bool useDecimalHourFormat, string csvDelimiter, string exportDateFormat, string? timeZone)
    {
        // The permission check comes before the updater is obtained, so nothing is staged unless
        // it passes.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditGeneralSettings);

        // CancellationToken.None is used here and for the commit, so the update is not cancelled
        // if the request is aborted.
        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        // The URL is written only when the settings allow it and a non-empty value was sent. The
        // environment device name is then derived from that URL and upper-cased, so both values
        // stay in step.
        if (updater.CanUpdateServerUrl() && !string.IsNullOrEmpty(serverUrl))
        {
            updater.SetServerUrl(serverUrl);
            updater.SetEnvironmentDeviceName(serverUrl.GetDeviceNameFromUrl().ToUpperInvariant());
        }

        updater.SetDisplayLanguage(language);
        updater.SetDisplayHourFormat(hourFormat24);
        updater.SetDisplayDateFormat(dateFormat);
        // Converted with a plain cast to System.DayOfWeek, so 0 becomes Sunday and 1 becomes
        // Monday.
        updater.SetGeneralFirstDayOfWeek(((DayOfWeek)firstDayOfWeek));
        updater.SetDisplayDecimalSeparator(decimalSeparator);
        updater.SetDisplayStatisticsTimeSpanFormat(useDecimalHourFormat);
        
        updater.SetExportCsvDelimiter(csvDelimiter);
        // An empty or missing time zone is stored as null rather than as an empty string.
        updater.SetGeneralTimeZoneId(string.IsNullOrEmpty(timeZone) ? null : timeZone);
        
        // Parsing ignores case. A value that does not name an ExportDateTimeFormat member leaves
        // the stored export format as it was.
        if(Enum.TryParse(exportDateFormat, true, out ExportDateTimeFormat exportDateTimeFormat))
            updater.SetExportDateTimeFormat(exportDateTimeFormat);

        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("postWorktime")]
    public async Task PostWorktime(sbyte shiftDayStart,
                                   bool requiredPresenceEnabled, string requiredPresenceFrom, string requiredPresenceTo,
                                   string expectedUserWorkHours, bool expectedUserWorkHoursEnabled,
                                   int activeTimeSource, int activeTagsType, string activeTags,
                                   string? customWorktimeSettingsJson)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        // Each line of activeTags becomes one tag-combination display key, and blank results are
        // dropped. A null activeTags gives an empty array, so later steps need no null check.
        var tagCombinations = activeTags?
                                  .SplitIntoLines(StringSplitOptions.None)
                                  .Select(t => t.GetTagCombinationDisplayKeyFromName())
                                  .Where(t => !string.IsNullOrWhiteSpace(t))
                                  .ToArray()
                              ?? [];
        // A null JSON string gives a null array. ModifyCustomWorkTimes then removes every stored
        // custom work-time entry.
        CustomWorkTimeSettingsDto[]? userWorkTimeSettings = customWorktimeSettingsJson is null
            ? null
            : JsonConvert.DeserializeObject<CustomWorkTimeSettingsDto[]>(customWorktimeSettingsJson);
        // Current values are read before the updater is taken. When a feature is switched off, its
        // previous times or hours are written back, so enabling it again later restores them.
        var currentCorkTimeRequiredPresenceSettings = settingsSnapshot.GetWorkTimeRequiredPresence();
        var currentExpectedWorkHoursSettings = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        // The custom work-time merge is computed from the snapshot before the updater exists, and
        // the result is only written through the updater.
        var customWorkTimeSettingsToSave = ModifyCustomWorkTimes(userWorkTimeSettings, settingsSnapshot);
        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetDayStartShift(new DayStartShift(shiftDayStart));
        // The times are parsed with the invariant culture, so a value such as "08:30" means the
        // same on every server locale. The strings are parsed only when the feature is enabled.
        updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings(
            requiredPresenceEnabled,
            requiredPresenceEnabled
                ? (TimeOnlySeconds)TimeOnly.Parse(requiredPresenceFrom, CultureInfo.InvariantCulture)
                : currentCorkTimeRequiredPresenceSettings.StartTimeOfDay,
            requiredPresenceEnabled
                ? (TimeOnlySeconds)TimeOnly.Parse(requiredPresenceTo, CultureInfo.InvariantCulture)
                : currentCorkTimeRequiredPresenceSettings.EndTimeOfDay));
        // Parsed with the invariant culture, so "7.5" means seven and a half hours whatever the
        // server culture is. The string is parsed only when the feature is enabled.
        updater.SetWorkTimeExpectedWorkHours(new ExpectedWorkHoursSettings(expectedUserWorkHoursEnabled,
                                                  expectedUserWorkHoursEnabled
                                                      ? double.Parse(expectedUserWorkHours, CultureInfo.InvariantCulture)
                                                      : currentExpectedWorkHoursSettings.Hours));
        // A combination is kept only if every single tag in it passes TagUtil.IsValidTag. When no
        // combinations were sent, Tags is stored as null. Source and Type are plain casts of the
        // posted integers.
        updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings
        {
            Tags = tagCombinations is not null && tagCombinations.Any()
                ? tagCombinations.Where(tc => tc.GetAllSingleTagsInSingleCasingFromTagCombination().All(TagUtil.IsValidTag)).ToArray()
                : null,
            Source = (ActiveTimeSource)activeTimeSource,
            Type = (ActiveTagsType)activeTagsType
        });
        updater.SetWorkTimeCustomWorkTime(customWorkTimeSettingsToSave);
        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("saveCustomWorkTimeSettings")]
    public async Task SaveCustomWorkTimeSettings(string? customWorkTimeSettingsJson)
    {
        // Saves only the custom work-time list, through the same merge that PostWorktime uses.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);

        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        CustomWorkTimeSettingsDto[]? userWorkTimeSettings = customWorkTimeSettingsJson is null
            ? null
            : JsonConvert.DeserializeObject<CustomWorkTimeSettingsDto[]>(customWorkTimeSettingsJson);
        var customWorkTimeSettingsToSave = ModifyCustomWorkTimes(userWorkTimeSettings, settingsSnapshot);
        using var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetWorkTimeCustomWorkTime(customWorkTimeSettingsToSave);
        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpPost]
    [Route("saveDefaultRole")]
    public async Task SaveDefaultRole(int roleId)
    {
        // Changing the default role needs the EditServerRoles operation.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);
        
        // A role id that matches no entry in ServerRole.All is ignored without saving or reporting
        // anything.
        if (ServerRole.All.All(x => x.ServerRoleId != roleId))
            return;

        // The default role and the password policy are always written to the global scope,
        // whatever the multitenancy setting.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetPermissionsDefaultServerRoleId(roleId);
        await updater.CommitAsync(CancellationToken.None);
    }

    [Authorize]
    [HttpGet]
    [Route("getPasswordPolicy")]
    public PasswordPolicyViewModel GetPasswordPolicy()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var passwordPolicyViewModel = PasswordPolicyViewModel.CreateFromSettings(settingsSnapshot);
        return passwordPolicyViewModel;
    }

    [Authorize]
    [HttpPost]
    [Route("savePasswordPolicy")]
    public async Task SavePasswordPolicy(int minPasswordLength, int minPasswordCharacterGroups)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditServerRoles);
        
        // Accepts a length from 6 to 99 inclusive and at most 4 character groups. For example, a
        // length of 5 or 100 returns without saving, while 6 is stored.
        if (minPasswordLength < 6 || minPasswordLength > 99 || minPasswordCharacterGroups > 4)
            return;

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetPasswordPolicyMinLength(minPasswordLength);
        updater.SetPasswordPolicyMinCharacterGroups(minPasswordCharacterGroups);
        await updater.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns the full list to store. Each submitted row is applied through SetCustomWorkTime,
    /// then stored entries whose owner was not submitted are removed. For example, stored owners 3
    /// and 5 with submitted owners 5 and 8 give 5 updated, 8 added and 3 removed. An empty or null
    /// submission leaves an empty list.
    /// </summary>
    private List<CustomWorkTimeSettings> ModifyCustomWorkTimes(CustomWorkTimeSettingsDto[]? userWorkTimeSettings, IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        // This list is edited and then returned. It must already hold at most one entry per owner,
        // because SetCustomWorkTime looks entries up with SingleOrDefault.
        var customWorkTimeSettingsToUpdate = settingsSnapshot.GetWorkTimeCustomWorkTime();
        if (userWorkTimeSettings is not null && userWorkTimeSettings.Length > 0)
        {
            userWorkTimeSettings.Each(ws =>
            {
                int ownerId = ws.OwnerId;
                CustomWorkTimeSetingsType requiredPresenceType = ws.RequiredPresenceType;
                // The DTO carries TimeSpan values. They are turned into TimeOnly and then into
                // TimeOnlySeconds, and null stays null.
                TimeOnlySeconds? requiredPresenceFrom = ws.RequiredPresenceFrom is not null ? TimeOnly.FromTimeSpan(ws.RequiredPresenceFrom.Value) : null;
                TimeOnlySeconds? requiredPresenceTo = ws.RequiredPresenceTo is not null ? TimeOnly.FromTimeSpan(ws.RequiredPresenceTo.Value) : null;
                double? expectedUserWorkHours = ws.ExpectedUserWorkHours;
                CustomWorkTimeSetingsType expectedUserWorkHoursType = ws.ExpectedUserWorkHoursType;
                        
                SetCustomWorkTime(
                    ownerId,
                    requiredPresenceType,
                    requiredPresenceFrom,
                    requiredPresenceTo,
                    expectedUserWorkHours,
                    expectedUserWorkHoursType,
                    customWorkTimeSettingsToUpdate);
            });
        }

        // An owner is kept only if it appears among the submitted rows, so removal is based on the
        // submission, not on changes within an entry.
        var idsToRemove = customWorkTimeSettingsToUpdate
                                  .Where(x => userWorkTimeSettings is null || !userWorkTimeSettings.Select(ws => ws.OwnerId).Contains(x.OwnerId))
                                  .ToArray();
        customWorkTimeSettingsToUpdate.RemoveRange(idsToRemove);

        return customWorkTimeSettingsToUpdate;
    }

    /// <summary>
    /// Updates the entry for ownerId, or creates one. For each part, Inherit stores null, Custom
    /// stores an enabled setting with the submitted values, and any other type stores a disabled
    /// setting with null values.
    /// </summary>
    private void SetCustomWorkTime(int ownerId, CustomWorkTimeSetingsType requiredPresenceType, TimeOnlySeconds? requiredPresenceFrom, TimeOnlySeconds? requiredPresenceTo, double? expectedUserWorkHours,
        CustomWorkTimeSetingsType expectedUserWorkHoursType, List<CustomWorkTimeSettings> customWorkTimeSettings)
    {
        // SingleOrDefault throws if the list holds two entries for the same owner. If there is no
        // match, a fresh entry is used.
        CustomWorkTimeSettings customWorkTimeSetting = customWorkTimeSettings.SingleOrDefault(x => x.OwnerId == ownerId) ?? new CustomWorkTimeSettings();
        if (expectedUserWorkHoursType != CustomWorkTimeSetingsType.Inherit)
        {
            // Hours are kept only for Custom. For example, Custom with 6.0 stores enabled with
            // 6.0, while a non-Inherit, non-Custom type stores disabled with null.
            customWorkTimeSetting.ExpectedWorkHours = new NullableExpectedWorkHoursSettings(expectedUserWorkHoursType == CustomWorkTimeSetingsType.Custom,
                expectedUserWorkHoursType == CustomWorkTimeSetingsType.Custom ? expectedUserWorkHours : null);
        }
        else
        {
            customWorkTimeSetting.ExpectedWorkHours = null;
        }

        if (requiredPresenceType != CustomWorkTimeSetingsType.Inherit)
        {
            customWorkTimeSetting.RequiredPresence = new NullableRequiredPresenceSettings(requiredPresenceType == CustomWorkTimeSetingsType.Custom,
                requiredPresenceType == CustomWorkTimeSetingsType.Custom ? requiredPresenceFrom : null,
                requiredPresenceType == CustomWorkTimeSetingsType.Custom ? requiredPresenceTo : null);
        }
        else
        {
            customWorkTimeSetting.RequiredPresence = null;
        }
        
        // A positive OwnerId means the entry came from the list and was updated in place.
        // Otherwise the owner is assigned and the entry is appended.
        if (customWorkTimeSetting.OwnerId > 0)
            return;

        customWorkTimeSetting.OwnerId = ownerId;
        customWorkTimeSettings.Add(customWorkTimeSetting);
    }

    [Authorize]
    [HttpPost]
    [Route("setNoDataModalClosed")]
    public async Task SetNoDataModalClosed()
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        updater.SetNoDataModalClosed();
        await updater.CommitAsync(CancellationToken.None);
    }
    
    [Authorize]
    [HttpPost]
    [Route("setDayViewSettings")]
    public async Task SetDayViewSettings([FromBody] DayViewSettings dayViewSettings)
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        updater.SetDayViewSettings(dayViewSettings);
        await updater.CommitAsync(CancellationToken.None);
    }
}
