/*
 * Converts a legacy server settings object into keyed dynamic settings entries for the global
 * application settings. If screenshot blurring was on, it first writes a client settings entry
 * with a single everyone profile. It then chains one UpdateOrNull call per key, and each call gets
 * the legacy value and the default settings. Email fields are normalized: missing mailing settings
 * or empty strings become null, and the legacy Custom SMTP provider id also becomes null. A helper
 * reduces the server URL to its host name, which is used as the device name.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Settings;

public static class MigrateFromLegacyToGlobalAppSettingsExtensions
{
    /// <summary>
    /// Returns the input settings with the migrated entries applied. Each Update or UpdateOrNull
    /// call returns a settings value, and the next call builds on that value, so every result must
    /// be carried forward rather than discarded.
    /// </summary>
    public static DynamicSettings MigrateToGlobalAppSettings(this
        DynamicSettings dynamicSettings,
        ServerSettings serverSettings,
        DynamicSettings defaultSettings)
    {
        // Each saved mail report is converted once into a pair. The first item goes to
        // emailReporting.reports and the second to emailReportingState.reports below. With no
        // mailing settings the array is null, so both keys receive null.
        var emailReports = serverSettings.MailingSettings?.MailReports
            .Select(MailReportSettingsHelper.ToSaveFormat)
            .ToArray();

        // Only a true blur flag produces a client settings entry. With blur off, the
        // clientSettings key is left as it was in the input.
        if (serverSettings.Screenshots.Blur)
        {
            // The everyone profile starts from the default everyone settings with only the server
            // blur flag changed. It is serialized with the shared JSON settings, the same ones
            // used for the Global part.
            var settings = ClientSettingsDto.CreateDefaultEveryone();
            settings.Server.BlurScreenshots = serverSettings.Screenshots.Blur;

            // Reassigning dynamicSettings here lets the chained updates below start from settings
            // that already include this client entry.
            dynamicSettings = dynamicSettings.Update("clientSettings",
                new ClientSettings.ClientSettings(
                    Content: null,
                    Enabled: true,
                    Global: JsonConvert.SerializeObject(ClientSettingsDto.CreateDefaultGlobal(),
                        JsonSettings.Default),
                    new[]
                    {
                        new ClientSettingsProfile(
                            Id: "everyone",
                            Name: null,
                            UserIds: null,
                            Content: JsonConvert.SerializeObject(settings, JsonSettings.Default),
                            Enabled: true)
                    }
                ));
        }

        // Legacy booleans become enum values: HourFormat24 true gives Hours24 and false gives
        // Hours12, and UseDecimalHourFormat true gives TimeUnitSuffix and false gives
        // FormattableString. Separate legacy presence and work-hour fields are grouped into one
        // record per key. The Custom provider id 0 is stored as null, while ids such as 1 for
        // Gmail pass through unchanged.
        return dynamicSettings
            .UpdateOrNull("environment.deviceName", GetDeviceNameFromUrl(serverSettings.ServerUrl),
                defaultSettings)
            .UpdateOrNull("display.dayStartShift", serverSettings.ShiftDayStart, defaultSettings)
            .UpdateOrNull("screenshots.enabled", serverSettings.Screenshots.Enabled, defaultSettings)
            .UpdateOrNull("screenshots.dir", serverSettings.Screenshots.Dir, defaultSettings)
            .UpdateOrNull("screenshots.keepDays", serverSettings.Screenshots.KeepDays,
                defaultSettings)
            .UpdateOrNull("display.hourFormat",
                serverSettings.HourFormat24 ? DisplayHourFormat.Hours24 : DisplayHourFormat.Hours12, defaultSettings)
            .UpdateOrNull("display.dateFormat", serverSettings.DateFormat, defaultSettings)
            .UpdateOrNull("general.firstDayOfWeek", serverSettings.FirstDayOfWeek, defaultSettings)
            .UpdateOrNull("display.decimalSeparator", serverSettings.DecimalSeparator,
                defaultSettings)
            .UpdateOrNull("display.statisticsTimeSpanFormat",
                serverSettings.UseDecimalHourFormat ? Shared.AppSettings.TimeSpanFormat.TimeUnitSuffix :
                Shared.AppSettings.TimeSpanFormat.FormattableString, defaultSettings)
            .UpdateOrNull("workTime.requiredPresence", new RequiredPresenceSettings(
                    serverSettings.RequiredPresenceEnabled,
                    serverSettings.RequiredPresenceFrom,
                    serverSettings.RequiredPresenceTo),
                defaultSettings)
            .UpdateOrNull("workTime.expectedWorkHours", new ExpectedWorkHoursSettings(
                    serverSettings.ExpectedUserWorkHoursEnabled,
                    serverSettings.ExpectedUserWorkHours),
                defaultSettings)
            .UpdateOrNull("workTime.activeTime", serverSettings.ActiveTimeSettings,
                defaultSettings)
            .UpdateOrNull("workTime.custom", serverSettings.CustomWorkTimeSettings,
                defaultSettings)
            .UpdateOrNull("email.fromDisplayName",
                serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.FromMail)
                    ? null
                    : serverSettings.MailingSettings.FromMail,
                defaultSettings)
            .UpdateOrNull("email.fromAddress",
                serverSettings.MailingSettings == null ||
                string.IsNullOrEmpty(serverSettings.MailingSettings.FromMailAddress)
                    ? null
                    : serverSettings.MailingSettings.FromMailAddress,
                defaultSettings)
            .UpdateOrNull("email.smtpProviderId",
                serverSettings.MailingSettings?.PredefinedSmtpProviderId == PredefinedSmtpProviderDic.Custom
                    ? null
                    : serverSettings.MailingSettings?.PredefinedSmtpProviderId, defaultSettings)
            .UpdateOrNull("email.port", serverSettings.MailingSettings?.Port, defaultSettings)
            .UpdateOrNull("email.hostName",
                serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.HostName)
                    ? null
                    : serverSettings.MailingSettings.HostName,
                defaultSettings)
            .UpdateOrNull("email.sslEnabled", serverSettings.MailingSettings?.SslEnabled,
                defaultSettings)
            .UpdateOrNull("email.username",
                serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Username)
                    ? null
                    : serverSettings.MailingSettings.Username,
                defaultSettings)
            .UpdateOrNull("email.password",
                serverSettings.MailingSettings == null || string.IsNullOrEmpty(serverSettings.MailingSettings.Password)
                    ? null
                    : serverSettings.MailingSettings.Password,
                defaultSettings)
            .UpdateOrNull("emailReporting.reports",
                emailReports?.Select(x => x.Item1).ToArray(), defaultSettings)
            .UpdateOrNull("emailReportingState.reports",
                emailReports?.Select(x => x.Item2).ToArray(), defaultSettings)
            .UpdateOrNull("passwordPolicy.minLength", serverSettings.MinPasswordLength,
                defaultSettings)
            .UpdateOrNull("passwordPolicy.minCharacterGroups",
                serverSettings.MinPasswordCharacterGroups,
                defaultSettings)
            .UpdateOrNull("general.minRepublishTime", serverSettings.MinRepublishTime,
                defaultSettings)
            .UpdateOrNull("deployment.file",
                ClientSettingsDto.FromXmlDeploymentFile(serverSettings.Setup),
                defaultSettings);
    }

    /// <summary>
    /// Returns null for null input, the host part when the text parses as an absolute URI, and the
    /// input unchanged otherwise. For example, a URL with scheme, host and port yields only the
    /// host name, while a bare name that is not an absolute URI comes back as given.
    /// </summary>
    public static string? GetDeviceNameFromUrl(this string? url)
    {
        if (url == null)
        {
            return null;
        }

        return !Uri.TryCreate(url, UriKind.Absolute, out var uri) ? url : uri.Host;
    }
}
