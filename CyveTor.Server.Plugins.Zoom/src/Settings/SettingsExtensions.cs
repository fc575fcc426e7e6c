using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Settings;

/// <summary>
/// The plugin's settings under "zoom": the admin's configuration, each user's refresh token and
/// timeline key, the webhook's secret token, and Zoom's addresses.
/// </summary>
public static class SettingsExtensions
{
    public static Configuration? GetZoomConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var value = appSettingsSnapshot.Get<Configuration?>("zoom.configuration");
        // The stored secret is encrypted; it is decrypted on read.
        return value == null ? null : value with { ClientSecret = value.ClientSecret == null ? null! : ie.DOrNull(value.ClientSecret)! };
    }

    public static void SetZoomConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie) =>
        updater.Update("zoom.configuration", value with { ClientSecret = value.ClientSecret == null ? null! : ie.E(value.ClientSecret) }, UpdateOptions.Generic);

    public static string? GetZoomRefreshToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var value = appSettingsSnapshot.Get<string?>("zoom.refreshToken");
        return value == null ? null : ie.DOrNull(value);
    }

    public static void SetZoomRefreshToken(this IGlobalAppSettingsUpdater updater, string value, IE ie) =>
        updater.Update("zoom.refreshToken", ie.E(value), UpdateOptions.Generic);

    public static string? GetZoomTimelineKey(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("zoom.timelineKey");

    public static void SetZoomTimelineKey(this IGlobalAppSettingsUpdater updater, string value) =>
        updater.Update("zoom.timelineKey", value, UpdateOptions.Generic);

    /// <summary>
    /// The secret token of the Zoom app, which signs the de-authorization notices (set in the settings file).
    /// </summary>
    public static string? GetZoomSecretToken(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("zoom.secretToken");

    /// <summary>Zoom's sign-in host (authorize and token).</summary>
    public static string GetZoomAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("zoom.authUrl") is { Length: > 0 } url ? url : "https://zoom.us";

    /// <summary>Zoom's API host.</summary>
    public static string GetZoomApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("zoom.apiUrl") is { Length: > 0 } url ? url : "https://api.zoom.us";

    /// <summary>
    /// Removes the scope's whole "zoom" branch (configuration, tokens and timeline key).
    /// </summary>
    public static void DeleteZoom(this IGlobalAppSettingsUpdater updater) =>
        updater.Delete("zoom", DeleteOptions.Generic);
}
