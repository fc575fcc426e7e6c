/*
 * Reads and writes the Harvest plugin's global settings, each stored under its own "harvest." key.
 * Getters read from an IGlobalAppSettingsSnapshot, and setters write through an
 * IGlobalAppSettingsUpdater. Two secret fields get extra handling: the admin user's RefreshToken
 * and the configuration's ClientSecret. Setters pass these through ie.E before storing, and
 * getters pass them through ie.DOrNull after reading, so both sides need the same ie.
 * DeleteHarvest hands the bare "harvest" name, which every key here begins with, to Delete.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Harvest.Settings;

public static class SettingsExtensions
{
    // ADMIN USER

    public static AdminUser? GetHarvestAdminUser(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IE ie)
    {
        var value = appSettingsSnapshot.Get<AdminUser>(
            "harvest.adminUser");

        // Returning early matters, because a with expression on a null record would throw.
        if (value is null)
            return null;

        // The with expression returns a copy that changes only RefreshToken, and a null token
        // stays null without calling ie.
        return value with
        {
            RefreshToken = value.RefreshToken is null ? null : ie.DOrNull(value.RefreshToken)
        };
    }

    public static void SetHarvestAdminUser(
        this IGlobalAppSettingsUpdater updater,
        AdminUser value,
        IE ie)
    {
        // Stores a copy whose RefreshToken has gone through ie.E, leaving the caller's record
        // untouched; a null token is stored as null.
        updater.Update(
            "harvest.adminUser",
            value with
            {
                RefreshToken = value.RefreshToken is null ? null : ie.E(value.RefreshToken)
            });
    }

    // CONFIGURATION

    public static Configuration? GetHarvestConfiguration(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IE ie)
    {
        var value = appSettingsSnapshot.Get<Configuration>(
            "harvest.configuration");

        if (value is null)
            return null;

        // Mirrors the admin user getter, transforming only ClientSecret on the returned copy.
        return value with
        {
            ClientSecret = value.ClientSecret is null ? null : ie.DOrNull(value.ClientSecret)
        };
    }

    public static void SetHarvestConfiguration(
        this IGlobalAppSettingsUpdater updater,
        Configuration value,
        IE ie)
    {
        // The secret is transformed on a copy, so the caller still holds the value it passed in.
        updater.Update(
            "harvest.configuration",
            value with
            {
                ClientSecret = value.ClientSecret is null ? null : ie.E(value.ClientSecret)
            });
    }

    // USER

    public static DataAccess.Models.HarvestUserDocument? GetHarvestUser(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // Unlike the admin user and configuration, the user document gets no ie transform on the
        // way in or out.
        return appSettingsSnapshot.Get<DataAccess.Models.HarvestUserDocument>(
            "harvest.user");
    }

    public static void SetHarvestUser(
        this IGlobalAppSettingsUpdater updater,
        DataAccess.Models.HarvestUserDocument value)
    {
        updater.Update(
            "harvest.user",
            value);
    }

    // SETTINGS

    public static HarvestSettings? GetHarvestSettings(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        return appSettingsSnapshot.Get<HarvestSettings>(
            "harvest.settings");
    }

    public static void SetHarvestSettings(
        this IGlobalAppSettingsUpdater updater,
        HarvestSettings value)
    {
        updater.Update(
            "harvest.settings",
            value);
    }

    // SYNC START DATE

    public static DateOnly? GetHarvestSyncStartDate(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // The type is a nullable DateOnly, so a missing entry reads as null.
        return appSettingsSnapshot.Get<DateOnly?>(
            "harvest.syncStartDate");
    }

    public static void SetHarvestSyncStartDate(
        this IGlobalAppSettingsUpdater updater,
        DateOnly? value)
    {
        updater.Update(
            "harvest.syncStartDate",
            value);
    }

    // DELETE

    /// <summary>
    /// Harvest's sign-in host ("harvest.authUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetHarvestAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("harvest.authUrl") is { Length: > 0 } url ? url : "https://id.getharvest.com";

    /// <summary>
    /// Harvest's API host ("harvest.apiUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetHarvestApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("harvest.apiUrl") is { Length: > 0 } url ? url : "https://api.harvestapp.com";

    public static void DeleteHarvest(
        this IGlobalAppSettingsUpdater updater)
    {
        updater.Delete("harvest");
    }
}
