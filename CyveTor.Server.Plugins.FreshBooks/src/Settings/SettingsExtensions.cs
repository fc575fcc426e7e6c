/*
 * Reads and writes the plugin's FreshBooks values in global app settings, each under its own
 * "freshBooks." key. Getters take an IGlobalAppSettingsSnapshot and return whatever Get yields for
 * the key; setters take an IGlobalAppSettingsUpdater and write the whole value. The admin user's
 * RefreshToken and the configuration's ClientSecret go through ie.E on write and ie.DOrNull on
 * read, so both sides need the same IE. The other values are stored as given.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public static class SettingsExtensions
{
    public static AdminUser? GetFreshBooksAdminUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IE ie)
    {
        var adminUser = appSettingsSnapshot.Get<AdminUser>("freshBooks.adminUser");
        // A null record returns here, before ie is used at all.
        if (adminUser is null) return null;
        // The with copy leaves the fetched record as it is; a null RefreshToken stays null and
        // skips ie.
        return adminUser with {
            RefreshToken = adminUser.RefreshToken is null ? null : ie.DOrNull(adminUser.RefreshToken)
        };
    }

    public static void SetFreshBooksAdminUser(this IGlobalAppSettingsUpdater updater, AdminUser value,
        IE ie)
    {
        // The caller's value keeps its RefreshToken; only the copy written to settings holds the
        // ie.E result.
        updater.Update("freshBooks.adminUser", value with {
            RefreshToken = value.RefreshToken is null ? null : ie.E(value.RefreshToken)
        });
    }

    /// <summary>
    /// FreshBooks' sign-in host ("freshBooks.authUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetFreshBooksAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("freshBooks.authUrl") is { Length: > 0 } url ? url : "https://auth.freshbooks.com";

    /// <summary>
    /// FreshBooks' API host ("freshBooks.apiUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetFreshBooksApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("freshBooks.apiUrl") is { Length: > 0 } url ? url : "https://api.freshbooks.com";

    public static Configuration? GetFreshBooksConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IE ie)
    {
        var configuration = appSettingsSnapshot.Get<Configuration>("freshBooks.configuration");
        if (configuration is null) return null;
        // Same pattern as the admin user: a null ClientSecret passes through, and any other value
        // goes to ie.DOrNull.
        return configuration with {
            ClientSecret = configuration.ClientSecret is null ? null : ie.DOrNull(configuration.ClientSecret)
        };
    }

    public static void SetFreshBooksConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value,
        IE ie)
    {
        // As in SetFreshBooksAdminUser, only the stored copy holds the ie.E form of ClientSecret.
        updater.Update("freshBooks.configuration", value with {
            ClientSecret = value.ClientSecret is null ? null : ie.E(value.ClientSecret)
        });
    }

    public static FreshBooksUserDocument? GetFreshBooksUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<FreshBooksUserDocument>("freshBooks.user");
    }

    public static void SetFreshBooksUser(this IGlobalAppSettingsUpdater updater, FreshBooksUserDocument value)
    {
        updater.Update("freshBooks.user", value);
    }

    public static FreshBooksSettings? GetFreshBooksSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<FreshBooksSettings>("freshBooks.settings");
    }

    public static void SetFreshBooksSettings(this IGlobalAppSettingsUpdater updater, FreshBooksSettings value)
    {
        updater.Update("freshBooks.settings", value);
    }

    public static DateOnly? GetFreshBooksSyncStartDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<DateOnly?>("freshBooks.syncStartDate");
    }

    public static void SetFreshBooksSyncStartDate(this IGlobalAppSettingsUpdater updater, DateOnly? value)
    {
        updater.Update("freshBooks.syncStartDate", value);
    }

    public static void DeleteFreshBooks(this IGlobalAppSettingsUpdater updater)
    {
        // Every key this class reads or writes starts with "freshBooks.", the key deleted here.
        updater.Delete("freshBooks");
    }
}
