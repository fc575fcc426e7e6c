/*
 * Typed read and write helpers for the Jira plugin's entries in the global app settings, each
 * bound to a fixed "jira.*" key. Getters read from an IGlobalAppSettingsSnapshot; setters write
 * through an IGlobalAppSettingsUpdater and always pass UpdateOptions.IncludeDynamicSettings. For
 * the admin user, the configuration and the user record, the setter stores a copy whose refresh
 * token or client secret has gone through ie.E, and the getter returns a copy with that field
 * passed through ie.DOrNull. JiraSettings, the sync start date and the email settings are stored
 * and returned as given.
 */
using System;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Reporting;

namespace CyveTor.Server.Plugins.Jira.Settings
{
    public static class SettingsExtensions
    {
        /// <summary>
        /// Atlassian's sign-in host ("jira.authUrl"); a run points it at a stand-in.
        /// </summary>
        public static string GetJiraAuthUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
            appSettingsSnapshot.Get<string?>("jira.authUrl") is { Length: > 0 } url ? url : "https://auth.atlassian.com";

        /// <summary>
        /// Atlassian's API host ("jira.apiUrl"); a run points it at a stand-in.
        /// </summary>
        public static string GetJiraApiUrl(this IGlobalAppSettingsSnapshot appSettingsSnapshot) =>
            appSettingsSnapshot.Get<string?>("jira.apiUrl") is { Length: > 0 } url ? url : "https://api.atlassian.com";

        /// <summary>
        /// Returns null when "jira.adminUser" is unset; a stored record with a null RefreshToken
        /// comes back with the token still null, and ie is not called.
        /// </summary>
        public static AdminUser? GetJiraAdminUser(
            this IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IE ie
        )
        {
            var adminUser = appSettingsSnapshot.Get<AdminUser>("jira.adminUser");
            if (adminUser == null)
            {
                return null;
            }

            // The with expression builds a new record, so the instance held by the snapshot keeps
            // its stored token.
            return adminUser with { RefreshToken = adminUser.RefreshToken == null ? null : ie.DOrNull(adminUser.RefreshToken) };
        }

        public static void SetJiraAdminUser(
            this IGlobalAppSettingsUpdater updater,
            AdminUser value,
            IE ie
        )
        {
            // Stores a copy, so the caller's value keeps its RefreshToken as passed; a null token
            // is stored as null without calling ie.
            updater
                .Update(
                    "jira.adminUser",
                    value with { RefreshToken = value.RefreshToken == null ? null : ie.E(value.RefreshToken) },
                    UpdateOptions.IncludeDynamicSettings
                );
        }

        /// <summary>
        /// Follows the same pattern as GetJiraAdminUser, applied to ClientSecret under
        /// "jira.configuration"; ConnectionProvider treats a null ClientSecret here as not
        /// configured.
        /// </summary>
        public static Configuration? GetJiraConfiguration(
            this IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IE ie
        )
        {
            var configuration = appSettingsSnapshot.Get<Configuration>("jira.configuration");
            if (configuration == null)
            {
                return null;
            }

            return configuration with { ClientSecret = configuration.ClientSecret == null ? null : ie.DOrNull(configuration.ClientSecret) };
        }

        public static void SetJiraConfiguration(
            this IGlobalAppSettingsUpdater updater,
            Configuration value,
            IE ie
        )
        {
            // Mirrors SetJiraAdminUser: only ClientSecret goes through ie.E, and the other
            // configuration fields are stored as given.
            updater
                .Update(
                    "jira.configuration",
                    value with { ClientSecret = value.ClientSecret == null ? null : ie.E(value.ClientSecret) },
                    UpdateOptions.IncludeDynamicSettings
                );
        }

        /// <summary>
        /// Null when no "jira.user" is stored; ConnectionProvider reads that null as not connected.
        /// </summary>
        public static JiraUserDocument? GetJiraUser(
            this IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IE ie
        )
        {
            var user = appSettingsSnapshot.Get<JiraUserDocument>("jira.user");
            if (user == null)
            {
                return null;
            }

            return user with { RefreshToken = user.RefreshToken == null ? null : ie.DOrNull(user.RefreshToken) };
        }

        public static void SetJiraUser(
            this IGlobalAppSettingsUpdater updater,
            JiraUserDocument value,
            IE ie
        )
        {
            // The stored copy's RefreshToken goes through ie.E, while the caller's record is left
            // unchanged.
            updater
                .Update(
                    "jira.user",
                    value with { RefreshToken = value.RefreshToken == null ? null : ie.E(value.RefreshToken) },
                    UpdateOptions.IncludeDynamicSettings
                );
        }

        /// <summary>
        /// No field is transformed here, so this getter takes no ie.
        /// </summary>
        public static JiraSettings? GetJiraSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<JiraSettings>("jira.settings");
        }

        public static void SetJiraSettings(
            this IGlobalAppSettingsUpdater updater,
            JiraSettings value
        )
        {
            updater.Update(
                "jira.settings",
                value,
                UpdateOptions.IncludeDynamicSettings
            );
        }

        /// <summary>
        /// Null when no start date is stored.
        /// </summary>
        public static DateOnly? GetJiraSyncStartDate(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<DateOnly?>("jira.startDate");
        }

        public static void SetJiraSyncStartDate(
            this IGlobalAppSettingsUpdater updater,
            DateOnly? value
        )
        {
            updater.Update(
                "jira.startDate",
                value,
                UpdateOptions.IncludeDynamicSettings
            );
        }

        public static JiraEmailSettings? GetJiraEmailSettings(this IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            return appSettingsSnapshot.Get<JiraEmailSettings>("jira.emailSettings");
        }

        public static void SetJiraEmailSettings(
            this IGlobalAppSettingsUpdater updater,
            JiraEmailSettings value
        )
        {
            updater.Update(
                "jira.emailSettings",
                value,
                UpdateOptions.IncludeDynamicSettings
            );
        }

        /// <summary>
        /// Targets the "jira" key itself rather than any single "jira.*" key that the setters
        /// write, and passes the matching dynamic-settings option for deletion.
        /// </summary>
        public static void DeleteJira(this IGlobalAppSettingsUpdater updater)
        {
            updater.Delete("jira", DeleteOptions.IncludeDynamicSettings);
        }
    }
}
