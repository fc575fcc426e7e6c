/*
 * Typed extension accessors that read and write GitHub values in the global app settings under
 * keys prefixed "gitHub.". The admin user's AccessToken and the configuration's ClientSecret are
 * stored as the result of ie.E and read back through ie.DOrNull, while a null value stays null
 * both ways. Every write uses UpdateOptions.Dynamic, and DeleteGitHub deletes the "gitHub" key
 * with DeleteOptions.Dynamic. Callers pass the same ie to get and set so that stored values
 * round-trip.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;

namespace CyveTor.Server.Plugins.GitHub.Settings;

public static class SettingsExtensions
{
    public static AdminUser? GetGitHubAdminUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        if (appSettingsSnapshot.Get<AdminUser>("gitHub.adminUser") is not { } adminUser)
        {
            return null;
        }

        // The with expression returns a new record with the token replaced, so the instance the
        // snapshot returned keeps the stored form.
        return adminUser with { AccessToken = adminUser.AccessToken == null ? null : ie.DOrNull(adminUser.AccessToken) };
    }

    /// <summary>
    /// The with copy leaves the caller's value holding the token as passed in, while only the copy
    /// is written.
    /// </summary>
    public static void SetGitHubAdminUser(this IGlobalAppSettingsUpdater updater, AdminUser value, IE ie) =>
        updater.Update("gitHub.adminUser",
            value with
            {
                AccessToken = value.AccessToken == null ? null : ie.E(value.AccessToken)
            },
            UpdateOptions.Dynamic);

    public static Configuration? GetGitHubConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        if (appSettingsSnapshot.Get<Configuration>("gitHub.configuration") is not { } configuration)
        {
            return null;
        }

        // A ClientSecret for which DOrNull returns null reads as null, and IsConfigurationSet then
        // treats the configuration as not set.
        return configuration with { ClientSecret = configuration.ClientSecret == null ? null : ie.DOrNull(configuration.ClientSecret) };
    }

    public static void SetGitHubConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie) =>
        updater.Update("gitHub.configuration",
            value with { ClientSecret = value.ClientSecret == null ? null : ie.E(value.ClientSecret) },
            UpdateOptions.Dynamic);

    /// <summary>
    /// GitHub's sign-in host ("gitHub.authUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetGitHubAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("gitHub.authUrl") is { Length: > 0 } url ? url : "https://gitHub.com";

    /// <summary>
    /// GitHub's API host ("gitHub.apiUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetGitHubApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("gitHub.apiUrl") is { Length: > 0 } url ? url : "https://api.gitHub.com";

    public static GitHubSettings? GetGitHubSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<GitHubSettings>("gitHub.settings");

    public static void SetGitHubSettings(this IGlobalAppSettingsUpdater updater, GitHubSettings value) =>
        updater.Update("gitHub.settings", value, UpdateOptions.Dynamic);

    /// <summary>
    /// A non-null result here is what GetConnections and GetConnectionTypes treat as connected.
    /// </summary>
    public static Assignee? GetGitHubUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<Assignee>("gitHub.user");

    public static void SetGitHubUser(this IGlobalAppSettingsUpdater updater, Assignee value) =>
        updater.Update("gitHub.user", value, UpdateOptions.Dynamic);

    /// <summary>
    /// Deletes with the whole "gitHub" key rather than one of the per-value keys used above.
    /// </summary>
    public static void DeleteGitHub(this IGlobalAppSettingsUpdater updater) =>
        updater.Delete("gitHub", DeleteOptions.Dynamic);
}
