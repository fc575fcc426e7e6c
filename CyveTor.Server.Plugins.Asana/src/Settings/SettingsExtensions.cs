/*
 * Typed accessors over the "asana.*" app-settings keys, reading from a snapshot and writing
 * through an updater. Every write uses UpdateOptions.Cluster, and DeleteAsana removes the parent
 * "asana" key with DeleteOptions.Cluster. The admin user's RefreshToken and the configuration's
 * ClientSecret pass through ie.E before storing and ie.DOrNull after reading, each applied to a
 * with-copy so the record given keeps its values; null values skip both calls. The two URL getters
 * fall back to fixed Asana addresses when the setting is missing or empty.
 */
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Asana.Settings;

public static class SettingsExtensions
{
    /// <summary>
    /// Asana's sign-in host ("asana.authUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetAsanaAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("asana.authUrl") is { Length: > 0 } url ? url : "https://app.asana.com";

    /// <summary>
    /// Asana's API ("asana.apiUrl"); a run points it at a stand-in.
    /// </summary>
    public static string GetAsanaApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<string?>("asana.apiUrl") is { Length: > 0 } url ? url : "https://app.asana.com/api/1.0";

    /// <summary>
    /// Returns null when no admin user is stored; otherwise a copy whose RefreshToken is replaced
    /// by the result of ie.DOrNull.
    /// </summary>
    public static AdminUser? GetAsanaAdminUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var user = appSettingsSnapshot.Get<AdminUser>("asana.adminUser");

        if (user is null)
        {
            return null;
        }
        
        return user with 
        { 
            RefreshToken = user.RefreshToken is null ? null : ie.DOrNull(user.RefreshToken)
        };
    }
    
    /// <summary>
    /// Stores a copy whose RefreshToken has gone through ie.E; GetAsanaAdminUser applies ie.DOrNull
    /// when reading it back.
    /// </summary>
    public static void SetAsanaAdminUser(this IGlobalAppSettingsUpdater updater, AdminUser value, IE ie)
    {
        updater.Update("asana.adminUser", value with
            {
                RefreshToken = value.RefreshToken is null ? null :  ie.E(value.RefreshToken)
            },
            UpdateOptions.Cluster);
    }
    
    /// <summary>
    /// Same pattern as GetAsanaAdminUser, applied to ClientSecret.
    /// </summary>
    public static Configuration? GetAsanaConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
    {
        var user = appSettingsSnapshot.Get<Configuration>("asana.configuration");

        if (user is null)
        {
            return null;
        }
        
        return user with 
        { 
            ClientSecret = user.ClientSecret is null ? null : ie.DOrNull(user.ClientSecret)
        };
    }

    public static void SetAsanaConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie)
    {
        updater.Update("asana.configuration", value with
            {
                ClientSecret = value.ClientSecret is null ? null : ie.E(value.ClientSecret)
            },
            UpdateOptions.Cluster);
    }

    /// <summary>
    /// Settings and user values are read and stored as given, with no ie step.
    /// </summary>
    public static AsanaSettings? GetAsanaSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<AsanaSettings>("asana.settings");
    
    public static void SetAsanaSettings(this IGlobalAppSettingsUpdater updater, AsanaSettings value) =>
        updater.Update("asana.settings", value, UpdateOptions.Cluster);

    public static AsanaUser? GetAsanaUser(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
        appSettingsSnapshot.Get<AsanaUser>("asana.user");
    
    public static void SetAsanaUser(this IGlobalAppSettingsUpdater updater, AsanaUser value) =>
        updater.Update("asana.user", value, UpdateOptions.Cluster);
    
    /// <summary>
    /// Removes the parent "asana" key across the cluster.
    /// </summary>
    public static void DeleteAsana(this IGlobalAppSettingsUpdater updater) =>
        updater.Delete("asana", DeleteOptions.Cluster);
}
