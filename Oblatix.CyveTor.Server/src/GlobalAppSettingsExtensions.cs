/*
 * Extension methods that give typed, named access to a global settings store keyed by dotted
 * strings. Getters read through IGlobalAppSettingsSnapshot.Get or GetArray, and setters write
 * through IGlobalAppSettingsUpdater.Update or Delete, so each getter and setter pair only
 * round-trips while both use the same key literal. Most members are one-line pass-throughs. A few
 * derive values: whether the server has the core or reports role, a normalised authentication
 * type, defaults for unset leave and tag flags, and the email sender settings. The email settings
 * are assembled by chaining several private getters, with a fallback for the sender address, the
 * display name and the port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.Authentication;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// The key strings are the only link between these methods and the stored settings. Renaming a key
/// in a getter without its setter makes the setter write a value the getter never reads.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Takes DateTimeOffset.DateTime, which drops the offset and keeps the stored clock time with
    /// DateTimeKind.Unspecified. A stored 10:00 at +02:00 becomes 10:00, not 08:00 UTC. The method
    /// returns null when the key holds no value.
    /// </summary>
    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<DateTimeOffset?>("postChanges.minActivityDate")?.DateTime;

    /// <summary>
    /// This server keeps the timelines: a core database is configured.
    /// </summary>
    public static bool IsCoreServer(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.GetDatabaseProvider() != null;

    /// <summary>
    /// This server builds the reports: a reports database, or the core database it then uses, is
    /// configured.
    /// </summary>
    public static bool IsReportsServer(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string>("reporting.database.provider") != null || appSettingsSnapshot.IsCoreServer();

    /// <summary>
    /// No default is applied, so a null result reaches callers unchanged.
    /// </summary>
    public static string[] AllowOrigins(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<string[]>("web.allowOrigins");

    /// <summary>
    /// Compares the stored text case-insensitively against three known constants and returns the
    /// constant itself, not the stored text. A stored "WINDOWS" yields
    /// ServerAuthenticationType.Windows, so callers can safely use plain == comparisons. Null,
    /// empty or unrecognised values all map to ServerAuthenticationType.Default.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<string>("web.authentication.type") switch {
        { } v when v.Equals(ServerAuthenticationType.Windows, StringComparison.OrdinalIgnoreCase) => ServerAuthenticationType.Windows,
        { } v when v.Equals(ServerAuthenticationType.CyveTor, StringComparison.OrdinalIgnoreCase) => ServerAuthenticationType.CyveTor,
        { } v when v.Equals(ServerAuthenticationType.OpenIdConnect, StringComparison.OrdinalIgnoreCase) => ServerAuthenticationType.OpenIdConnect,
        _ => ServerAuthenticationType.Default
    };

    /// <summary>
    /// No default is applied; a null result reaches callers unchanged.
    /// </summary>
    public static string[] AuthenticationProtocols(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<string[]>("web.authentication.protocols");

    /// <summary>
    /// Returns only the configured value. GetActualServerUrl adds the fallback to the listening
    /// URL.
    /// </summary>
    public static string ServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.Get<string>("web.serverUrl");

    public static void SetServerUrl(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("web.serverUrl", value);

    /// <summary>
    /// Both conditions must hold. Under OpenIdConnect authentication this returns false even when
    /// the store itself allows the key to be updated.
    /// </summary>
    public static bool CanUpdateServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.CanUpdate("web.serverUrl") && appSettingsSnapshot.AuthenticationType() != ServerAuthenticationType.OpenIdConnect;

    /// <summary>
    /// Used by GetActualServerUrl when no server URL is configured.
    /// </summary>
    public static string GetListeningUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string>("web.listeningUrl");

    /// <summary>
    /// Writes only; this class has no matching getter for the device name.
    /// </summary>
    public static void SetEnvironmentDeviceName(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("environment.deviceName", value);

    /// <summary>
    /// Only null counts as missing here. An empty configured server URL is returned as is and does
    /// not fall back to the listening URL.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.ServerUrl() ?? appSettingsSnapshot.GetListeningUrl();
    /// <summary>
    /// Relies on AuthenticationType normalising case, so "cyvetor" stored in any casing still
    /// enables this.
    /// </summary>
    public static bool CyveTorAuthenticationEnabled(this IGlobalAppSettingsSnapshot appSettingsSnapshot) => appSettingsSnapshot.AuthenticationType() == ServerAuthenticationType.CyveTor;

    /// <summary>
    /// The screenshot getters return null for an unset key, and the setters accept null, which
    /// writes null back under the same key.
    /// </summary>
    public static int? GetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.maxScreenshotSize");

    public static void SetScreenshotsMaxScreenshotSize(this IGlobalAppSettingsUpdater updater, int? value) => updater.Update("screenshots.maxScreenshotSize", value);

    public static int? GetScreenshotsQuality(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.quality");

    public static void SetScreenshotsQuality(this IGlobalAppSettingsUpdater updater, int? value) => updater.Update("screenshots.quality", value);

    public static int? GetScreenshotsMinInterval(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("screenshots.minInterval");

    public static void SetScreenshotsMinInterval(this IGlobalAppSettingsUpdater updater, int? value) => updater.Update("screenshots.minInterval", value);

    /// <summary>
    /// Only a setter exists for this flag in this class.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("screenshots.enabled", value);

    /// <summary>
    /// Stores the display enum, not the bool: true writes DisplayHourFormat.TwentyFour and false
    /// writes DisplayHourFormat.Twelve.
    /// </summary>
    public static void SetDisplayHourFormat(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("display.hourFormat", value ? DisplayHourFormat.TwentyFour : DisplayHourFormat.Twelve);

    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("display.dateFormat");

    public static void SetDisplayDateFormat(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("display.dateFormat", value);

    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("display.decimalSeparator");

    public static void SetDisplayDecimalSeparator(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("display.decimalSeparator", value);

    /// <summary>
    /// true writes TimeSpanFormat.HourMinuteFormat and false writes TimeSpanFormat.HourFormat; the
    /// bool itself is never stored.
    /// </summary>
    public static void SetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("display.statisticsTimeSpanFormat", value ? TimeSpanFormat.HourMinuteFormat : TimeSpanFormat.HourFormat);

    public static bool GetDisplayShowArchivedUsers(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("display.showArchivedUsers");

    public static void SetDisplayShowArchivedUsers(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("display.showArchivedUsers", value);

    /// <summary>
    /// The work-time getters return the stored object as read, with no default substituted.
    /// </summary>
    public static RequiredPresenceSettings GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<RequiredPresenceSettings>("workTime.requiredPresence");

    public static void SetWorkTimeRequiredPresence(this IGlobalAppSettingsUpdater updater, RequiredPresenceSettings value) => updater.Update("workTime.requiredPresence", value);

    public static ExpectedWorkHoursSettings GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ExpectedWorkHoursSettings>("workTime.expectedWorkHours");

    public static void SetWorkTimeExpectedWorkHours(this IGlobalAppSettingsUpdater updater, ExpectedWorkHoursSettings value) => updater.Update("workTime.expectedWorkHours", value);

    public static ServerActiveTimeSettings GetWorkTimeActiveTime(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ServerActiveTimeSettings>("workTime.activeTime");

    public static void SetWorkTimeActiveTime(this IGlobalAppSettingsUpdater updater, ServerActiveTimeSettings value) => updater.Update("workTime.activeTime", value);
    
    /// <summary>
    /// The list is returned as stored and is not copied here, with no empty default for an unset
    /// key.
    /// </summary>
    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<List<CustomWorkTimeSettings>>("workTime.custom");

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> value) => updater.Update("workTime.custom", value);

    /// <summary>
    /// Checks only the store's permission for this key, unlike CanUpdateServerUrl, which also
    /// checks the authentication type.
    /// </summary>
    public static bool CanUpdateWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) => snapshot.CanUpdate("workTime.custom");

    /// <summary>
    /// The key is "workFreeDays.country", without "Code", while the country name uses
    /// "workFreeDays.countryName".
    /// </summary>
    public static void SetWorkFreeDaysCountryCode(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("workFreeDays.country", value);

    public static string GetWorkFreeDaysCountryCode(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("workFreeDays.country");

    public static void SetWorkFreeDaysCountryName(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("workFreeDays.countryName", value);

    public static string GetWorkFreeDaysCountryName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("workFreeDays.countryName");

    public static void SetWorkFreeDaysManualEntryYears(this IGlobalAppSettingsUpdater updater, int[] value) => updater.Update("workFreeDays.manualEntryYears", value);

    public static int[] GetWorkFreeDaysManualEntryYears(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int[]>("workFreeDays.manualEntryYears");

    /// <summary>
    /// Shares the key "workFreeDays.days" with GetWorkFreeDaysSettings, although the two method
    /// names differ.
    /// </summary>
    public static void SetWorkFreeDays(this IGlobalAppSettingsUpdater updater, SpecialWorkDaySettings[] value) => updater.Update("workFreeDays.days", value);

    /// <summary>
    /// Replaces a missing value with an empty array, so callers can enumerate without a null check.
    /// </summary>
    public static SpecialWorkDaySettings[] GetWorkFreeDaysSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<SpecialWorkDaySettings[]>("workFreeDays.days") ?? Array.Empty<SpecialWorkDaySettings>();

    public static void SetAdditionalWorkDaysDays(this IGlobalAppSettingsUpdater updater, SpecialWorkDaySettings[] value) => updater.Update("additionalWorkDays.days", value);

    /// <summary>
    /// Replaces a missing value with an empty array, like GetWorkFreeDaysSettings.
    /// </summary>
    public static SpecialWorkDaySettings[] GetAdditionalWorkDaysSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<SpecialWorkDaySettings[]>("additionalWorkDays.days") ?? Array.Empty<SpecialWorkDaySettings>();

    /// <summary>
    /// Private, so the raw display name is reached from outside only through GetEmailSettings,
    /// which falls back to the address when this is empty.
    /// </summary>
    private static string GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.fromDisplayName");

    /// <summary>
    /// Builds the whole EmailSettings just to take its MailAddress, so it inherits the sender
    /// fallback and the same exception on a malformed address.
    /// </summary>
    public static MailAddress GetFromMailAddress(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmailSettings().MailAddress;

    public static void SetEmailFromDisplayName(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("email.fromDisplayName", value);

    private static string GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.fromAddress");

    public static void SetEmailFromAddress(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("email.fromAddress", value);

    /// <summary>
    /// Read as a non-nullable int although the setter accepts null. GetSettingsEmailAddress treats
    /// 0 as "no provider selected".
    /// </summary>
    private static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("email.smtpProviderId");

    public static void SetEmailSmtpProviderId(this IGlobalAppSettingsUpdater updater, int? value) => updater.Update("email.smtpProviderId", value);

    /// <summary>
    /// A null port becomes 587 in GetEmailSettings.
    /// </summary>
    private static int? GetEmailPort(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("email.port");

    public static void SetEmailPort(this IGlobalAppSettingsUpdater updater, int? value) => updater.Update("email.port", value);

    private static string GetEmailHostName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.hostName");

    public static void SetEmailHostName(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("email.hostName", value);

    private static bool GetEmailSslEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("email.sslEnabled");

    public static void SetEmailSslEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("email.sslEnabled", value);

    private static bool GetEmailAuthEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("email.authEnabled");

    public static void SetEmailAuthEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("email.authEnabled", value);

    private static string GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.username");

    public static void SetEmailUsername(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("email.username", value);

    /// <summary>
    /// Private; the value is exposed through EmailSettings.EmailPassword.
    /// </summary>
    private static string GetEmailPassword(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.password");

    public static void SetEmailPassword(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("email.password", value);

    /// <summary>
    /// Deletes the "email" key, which is the common prefix of every email.* key read and written in
    /// this class.
    /// </summary>
    public static void DeleteEmailSettings(this IGlobalAppSettingsUpdater updater) => updater.Delete("email");

    /// <summary>
    /// Returns the "email" entry untyped; GetEmailSettings is the typed view built from the
    /// individual keys.
    /// </summary>
    public static object GetEmail(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get("email");

    /// <summary>
    /// Assembles the email settings from separate keys instead of one stored object. The port
    /// defaults to 587, and Recipients is always an empty collection.
    /// </summary>
    public static EmailSettings GetEmailSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Never null or empty. This is the provider username when an SMTP provider id is set,
        // otherwise the configured from-address, and a fixed fallback address when the chosen
        // value is null or empty.
        string fromAddress = snapshot.GetFromMailAddressFromSettings();
        string fromDisplayName = snapshot.GetEmailFromDisplayName();
        // An empty or null display name is replaced by the address itself. The MailAddress
        // constructor throws FormatException when the stored username or from-address is not a
        // valid address, so this method, GetFromMailAddress and GetMailingEnabled all throw in
        // that case.
        MailAddress fromMailAddress = new(fromAddress, string.IsNullOrEmpty(fromDisplayName) ? fromAddress : fromDisplayName);
        return new EmailSettings(
            SmtpProviderId: snapshot.GetEmailSmtpProviderId(),
            EmailHostName: snapshot.GetEmailHostName(),
            EmailPort: snapshot.GetEmailPort() ?? 587,
            MailAddress: fromMailAddress,
            EmailSslEnabled: snapshot.GetEmailSslEnabled(),
            EmailAuthEnabled: snapshot.GetEmailAuthEnabled(),
            EmailUsername: snapshot.GetEmailUsername(),
            EmailPassword: snapshot.GetEmailPassword(),
            Recipients: []);
    }

    /// <summary>
    /// Returns true when a host name is configured, or whenever authentication is OpenIdConnect
    /// even with no host. It still builds the full EmailSettings, so a malformed sender address
    /// throws here too.
    /// </summary>
    public static bool GetMailingEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetEmailSettings().EmailHostName != null || snapshot.AuthenticationType() == ServerAuthenticationType.OpenIdConnect;

    public static EmailReportSettings[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<EmailReportSettings>("emailReporting.reports");

    public static void SetEmailReportingReports(this IGlobalAppSettingsUpdater updater, EmailReportSettings[] value) =>
        updater.Update("emailReporting.reports", value);

    /// <summary>
    /// Reads the stored entries as EmailReportStateWithLegacySettings and converts each one with
    /// ToSettings, using the time zone the caller passes.
    /// </summary>
    public static EmailReportStateSettings[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot, TimeZoneInfo timeZone) =>
        snapshot.GetArray<EmailReportStateWithLegacySettings>("emailReportingState.reports").Select(s => s.ToSettings(timeZone)).ToArray();

    /// <summary>
    /// Converts each entry back through EmailReportStateWithLegacySettings.Create with the given
    /// time zone before storing, the inverse of the getter. A null array makes Select throw
    /// ArgumentNullException.
    /// </summary>
    public static void SetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater, EmailReportStateSettings[] value, TimeZoneInfo timeZone) =>
        updater.Update("emailReportingState.reports", value.Select(s => EmailReportStateWithLegacySettings.Create(s, timeZone)).ToArray());

    public static int GetPermissionsDefaultServerRoleId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("permissions.defaultServerRoleId");

    public static void SetPermissionsDefaultServerRoleId(this IGlobalAppSettingsUpdater updater, int value) => updater.Update("permissions.defaultServerRoleId", value);

    /// <summary>
    /// The password policy values are read as non-nullable ints and written as given, with no range
    /// check here.
    /// </summary>
    public static int GetPasswordPolicyMinLength(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("passwordPolicy.minLength");

    public static void SetPasswordPolicyMinLength(this IGlobalAppSettingsUpdater updater, int value) => updater.Update("passwordPolicy.minLength", value);

    public static int GetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("passwordPolicy.minCharacterGroups");

    public static void SetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsUpdater updater, int value) => updater.Update("passwordPolicy.minCharacterGroups", value);

    /// <summary>
    /// Stored and read as a TimeSpan, with no conversion to or from other units.
    /// </summary>
    public static TimeSpan GetGeneralMinRepublishTime(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimeSpan>("general.minRepublishTime");

    public static void SetGeneralMinRepublishTime(this IGlobalAppSettingsUpdater updater, TimeSpan value) => updater.Update("general.minRepublishTime", value);

    /// <summary>
    /// ClientSettings.ClientSettings is qualified because the namespace and the type share that
    /// name.
    /// </summary>
    public static ClientSettings.ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ClientSettings.ClientSettings>("clientSettings");

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettings.ClientSettings value) => updater.Update("clientSettings", value);

    /// <summary>
    /// Reads a sub-key of "clientSettings", the entry SetClientSettings writes as a whole. There is
    /// no separate licensing setter here.
    /// </summary>
    public static ClientSettingsLicensingDto GetLicense(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ClientSettingsLicensingDto>("clientSettings.licensing");

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>("deployment.content");

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto value) => updater.Update("deployment.content", value);

    public static string GetTranslationsPath(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("translations.path");

    public static void SetTranslationsPath(this IGlobalAppSettingsUpdater updater, string value) => updater.Update("translations.path", value);

    public static bool GetNoDataModalClosed(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("web.noDataModalClosed");

    /// <summary>
    /// Takes no value and always writes true, so this class offers no way to clear the flag.
    /// </summary>
    public static void SetNoDataModalClosed(this IGlobalAppSettingsUpdater updater) => updater.Update("web.noDataModalClosed", true);

    public static DayViewSettings GetDayViewSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DayViewSettings>("dayViewSettings");

    public static void SetDayViewSettings(this IGlobalAppSettingsUpdater updater, DayViewSettings value) => updater.Update("dayViewSettings", value);

    /// <summary>
    /// The pinned items are stored under the "leave." prefix together with the leave options.
    /// </summary>
    public static PinnedItem[] GetPinnedItems(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<PinnedItem[]>("leave.pinned");

    public static void SetPinnedItems(this IGlobalAppSettingsUpdater updater, PinnedItem[] values) => updater.Update("leave.pinned", values);

    public static bool GetLeaveApprovalRequired(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("leave.approvalRequired");

    public static void SetLeaveApprovalRequired(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("leave.approvalRequired", value);

    /// <summary>
    /// Unlike most bool getters here, an unset value reads as true, so other users' leaves are
    /// visible unless the setting is explicitly false.
    /// </summary>
    public static bool GetUsersCanSeeOtherUsersLeaves(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("leave.usersCanSeeOtherUsersLeaves") ?? true;

    public static void SetUsersCanSeeOtherUsersLeaves(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("leave.usersCanSeeOtherUsersLeaves", value);

    public static bool GetTeamContentEditorCanSkipApproval(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("leave.teamContentEditorCanSkipApproval");

    public static void SetTeamContentEditorCanSkipApproval(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("leave.teamContentEditorCanSkipApproval", value);

    public static bool GetHalfDayLeaveEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("leave.halfDayLeaveEnabled");

    public static void SetHalfDayLeaveEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("leave.halfDayLeaveEnabled", value);

    /// <summary>
    /// The timesheet email report state and the report configuration use separate keys;
    /// GetEmailTimesheetReports reads the configuration.
    /// </summary>
    public static TimesheetEmailReportingState[] GetEmailTimesheetReportingState(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimesheetEmailReportingState[]>("timesheetEmailReportingState.reports");

    public static void SetEmailTimesheetReportingState(this IGlobalAppSettingsUpdater updater, TimesheetEmailReportingState[] value) =>
        updater.Update("timesheetEmailReportingState.reports", value);

    public static TimesheetEmailReportSettings[] GetEmailTimesheetReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimesheetEmailReportSettings[]>("timesheetEmailReporting.reports");

    public static void SetEmailTimesheetReports(this IGlobalAppSettingsUpdater updater, TimesheetEmailReportSettings[] value) =>
        updater.Update("timesheetEmailReporting.reports", value);

    /// <summary>
    /// With provider id 0 and an empty from-address, the fixed fallback is returned. This keeps
    /// MailAddress in GetEmailSettings from receiving a null or empty address.
    /// </summary>
    private static string GetFromMailAddressFromSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        string settingsEmailAddress = snapshot.GetSettingsEmailAddress();
        return !string.IsNullOrEmpty(settingsEmailAddress) ? settingsEmailAddress : "noreply@mailer.example";
    }

    /// <summary>
    /// An unset value reads as false. The setter accepts null, and a stored null also reads back as
    /// false.
    /// </summary>
    public static bool GetAnnualLeaveAllowanceEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("leave.annualLeave.allowanceEnabled") ?? false;

    public static void SetAnnualLeaveAllowanceEnabled(this IGlobalAppSettingsUpdater updater, bool? value) => updater.Update("leave.annualLeave.allowanceEnabled", value);

    /// <summary>
    /// A nonzero provider id means the SMTP username is also the sender. With provider id 3, the
    /// username is returned even when a from-address is stored.
    /// </summary>
    private static string GetSettingsEmailAddress(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.GetEmailSmtpProviderId() != 0 ? snapshot.GetEmailUsername() : snapshot.GetEmailFromAddress();
    }

    /// <summary>
    /// An unset or null value reads as false.
    /// </summary>
    public static bool GetAllowAppendTags(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool?>("allowedTags.allowAppendTags") ?? false;

    public static void SetAllowAppendTags(this IGlobalAppSettingsUpdater updater, bool? value) => updater.Update("allowedTags.allowAppendTags", value);

    public static FavoriteLinksSettings GetFavoriteLinks(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<FavoriteLinksSettings>("navigationMenu.favoriteLinks");

    public static void SetFavoriteLinks(this IGlobalAppSettingsUpdater updater, FavoriteLinksSettings value) => updater.Update("navigationMenu.favoriteLinks", value);

    /// <summary>
    /// A sub-key of "navigationMenu.favoriteLinks", the entry SetFavoriteLinks writes as a whole.
    /// </summary>
    public static string[] GetFavoriteLinksReports(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<string>("navigationMenu.favoriteLinks.reports");

    public static void SetFavoriteLinksReports(this IGlobalAppSettingsUpdater updater, string[] value) => updater.Update("navigationMenu.favoriteLinks.reports", value);

    /// <summary>
    /// Only the exact, case-sensitive text "collapsed" counts. A missing value or any other text
    /// reads as not collapsed.
    /// </summary>
    public static bool GetIsLeftMenuCollapsed(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("navigationMenu.state") == "collapsed";

    /// <summary>
    /// Expanding deletes the key instead of storing another value. The getter then finds no value
    /// and reports false.
    /// </summary>
    public static void SetIsLeftMenuCollapsed(this IGlobalAppSettingsUpdater updater, bool value)
    {
        if (value)
            updater.Update("navigationMenu.state", "collapsed");
        else
            updater.Delete("navigationMenu.state");
    }

    /// <summary>
    /// Read-only; this class has no matching setter for the token.
    /// </summary>
    public static string GetGrooveAccessToken(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("groovehq.accessToken");
}
