/*
 * Reads and writes the integration's settings under "scoro."-prefixed keys of the global app
 * settings. Configuration and user data each carry one field (ApiKey, UserToken) that setters pass
 * through ie.E and getters through ie.DOrNull. Other values are stored and returned as given.
 * Getters return null when their key is absent, and DeleteScoro removes the "scoro" entry.
 * ScoroStartingTagsReader exposes the stored starting tags to the host.
 */
using System;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Scoro.Settings
{
    /// <summary>
    /// Stored whole under "scoro.settings"; ConnectionProvider reads SyncToScoro to decide whether
    /// the sync actions appear.
    /// </summary>
    public record ScoroSettings(
        string[] StartingTags,
        bool ShowResolved,
        int? ResolvedWithinDays,
        bool AssignedOnly,
        bool SyncToScoro);

    public class ScoroStartingTagsReader(GlobalAppSettings appSettings) : IStartingTagsReader
    {
        private readonly GlobalAppSettings _appSettings = appSettings;
        public string[]? GetStartingTags()
        {
            // Takes a new snapshot on each call and returns null when no settings are stored.
            return this._appSettings.GetSnapshot().GetScoroSettings()?.StartingTags;
        }
    }

    public static class SettingsExtensions
    {
        public static Configuration? GetScoroConfiguration(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
        {
            var scoroConfig = appSettingsSnapshot.Get<Configuration>("scoro.configuration");

            // An absent configuration returns null before ie is used.
            if (scoroConfig == null)
            {
                return null;
            }

            // The with-expression builds a new record, leaving the snapshot's instance as it was
            // and replacing only ApiKey with the ie.DOrNull result.
            return scoroConfig with
            {
                ApiKey = ie.DOrNull(scoroConfig.ApiKey),
            };
        }

        /// <summary>
        /// Scoro's API address ("scoro.apiUrl"), where {0} stands for the configured subdomain; a
        /// run points it at a stand-in.
        /// </summary>
        public static string GetScoroApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
            appSettingsSnapshot.Get<string?>("scoro.apiUrl") is { Length: > 0 } url ? url : "https://{0}.scoro.com/api/v2";

        public static void SetScoroConfiguration(this IGlobalAppSettingsUpdater updater, Configuration value, IE ie)
        {
            // Counterpart of GetScoroConfiguration, so a stored ApiKey must be read back through
            // that getter to get the form callers use.
            updater.Update("scoro.configuration", value with {ApiKey = ie.E(value.ApiKey)});
        }

        public static ScoroUser? GetScoroUserData(this IGlobalAppSettingsSnapshot appSettingsSnapshot, IE ie)
        {
            var scoroUserData = appSettingsSnapshot.Get<ScoroUser>("scoro.userData");

            if (scoroUserData == null)
            {
                return null;
            }

            // A null result here makes ConnectionProvider treat the user as not connected.
            return scoroUserData with
            {
                UserToken = ie.DOrNull(scoroUserData.UserToken)
            };
        }

        public static void SetScoroUserData(this IGlobalAppSettingsUpdater updater, ScoroUser value, IE ie)
        {
            // Counterpart of GetScoroUserData for UserToken; the other fields are stored
            // unchanged.
            updater.Update("scoro.userData", value with {UserToken = ie.E(value.UserToken)});
        }

        public static void SetScoroSyncStartDate(this IGlobalAppSettingsUpdater updater, DateOnly? value)
        {
            updater.Update("scoro.syncStartDate", value);
        }

        public static DateOnly? GetScoroSyncStartDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<DateOnly?>("scoro.syncStartDate");
        }

        public static void SetScoroSettings(this IGlobalAppSettingsUpdater updater, ScoroSettings value)
        {
            updater.Update("scoro.settings", value);
        }

        public static ScoroSettings? GetScoroSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<ScoroSettings>("scoro.settings");
        }

        public static void DeleteScoro(this IGlobalAppSettingsUpdater updater)
        {
            updater.Delete("scoro");
        }
    }
}
