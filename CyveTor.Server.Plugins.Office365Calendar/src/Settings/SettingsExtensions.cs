/*
 * Extension methods that read and write the Office 365 calendar plugin's values in the global app
 * settings, under keys beginning with "office365Calendar.". Getters read a snapshot, and setters
 * go through an updater with UpdateOptions.Generic. The configuration's ClientSecret and the
 * refresh token pass through ie.E when written and ie.DOrNull when read. The timeline key and the
 * selected calendars are stored as given.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public static class SettingsExtensions
{
    public static string? GetOffice365CalendarTimelineKey(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<string>("office365Calendar.timelineKey");
    }

    public static void SetOffice365CalendarTimelineKey(this IGlobalAppSettingsUpdater updater, string value)
    {
        updater.Update("office365Calendar.timelineKey", value, UpdateOptions.Generic);
    }

    /// <summary>
    /// Microsoft's sign-in host ("office365Calendar.loginUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetOffice365CalendarLoginUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("office365Calendar.loginUrl") is { Length: > 0 } url ? url : "https://login.microsoftonline.com";

    public static Configuration? GetOffice365CalendarConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var configuration = appSettingsSnapshot.Get<Configuration>("office365Calendar.configuration");

        if (configuration == null)
        {
            return null;
        }

        // A stored configuration with no secret keeps null and never reaches ie.DOrNull; otherwise
        // the returned copy holds ie.DOrNull's result, with every other field unchanged.
        return configuration with { ClientSecret = configuration.ClientSecret is null ? null : ie.DOrNull(configuration.ClientSecret) };
    }

    public static void SetOffice365CalendarConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie)
    {
        // The stored object is a copy made with `with`, so the caller's value keeps its own
        // ClientSecret; a null secret is saved as null.
        updater.Update("office365Calendar.configuration", value with { ClientSecret = value.ClientSecret is null ? null : ie.E(value.ClientSecret) }, UpdateOptions.Generic);
    }

    public static string? GetOffice365CalendarRefreshToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var refreshToken = appSettingsSnapshot.Get<string>("office365Calendar.refreshToken");
        // A missing key returns null without calling ie; a present one returns whatever ie.DOrNull
        // gives, which may also be null.
        return refreshToken == null ? null : ie.DOrNull(refreshToken);
    }

    public static void SetOffice365CalendarRefreshToken(this IGlobalAppSettingsUpdater updater, string value, IE ie)
    {
        // There is no null check here, unlike the configuration setter, so value always goes
        // through ie.E.
        updater.Update("office365Calendar.refreshToken", ie.E(value), UpdateOptions.Generic);
    }

    public static string[]? GetOffice365CalendarSelectedCalendars(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.GetArray<string>("office365Calendar.selectedCalendars");
    }

    public static void SetOffice365CalendarSelectedCalendars(this IGlobalAppSettingsUpdater updater, string[] value)
    {
        updater.Update("office365Calendar.selectedCalendars", value, UpdateOptions.Generic);
    }

    public static void DeleteOffice365Calendar(this IGlobalAppSettingsUpdater updater)
    {
        // Passes the root name that every key in this class starts with.
        updater.Delete("office365Calendar", DeleteOptions.Generic);
    }
}
