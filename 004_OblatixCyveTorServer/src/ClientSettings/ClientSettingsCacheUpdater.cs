/*
 * Builds the per-user client settings cache from a snapshot of the global app settings. A clean
 * existing entry is returned as is. A dirty one is compared with freshly read settings through a
 * serialized fingerprint of all inputs and is reused when nothing differs. Otherwise each enabled
 * profile is merged with the global settings, its diagnostics settings and the fixed server
 * settings, then assigned to its users or to everyone else. Each result gets an ETag from a hash
 * of its content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.DataRetention;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.ClientSettings;

public static class ClientSettingsCacheUpdater
{
    public static ClientSettingsCacheEntry UpdateCache(
        ClientSettingsCacheEntry? existing,
        GlobalAppSettings appSettings)
    {
        // A null or dirty entry falls through to a rebuild; only a clean entry skips reading the
        // settings.
        if (existing != null && !existing.IsDirty)
        {
            return existing;
        }
        
        var snapshot = appSettings.GetSnapshot();
        var clientSettings = snapshot.GetClientSettings();
        // Workplace and data retention settings serialized together, or null when neither applies;
        // this part is merged into every result.
        var fixedServerSettings = GetServerSettingsForClient(snapshot)?.Serialize();
        var blurScreenshots = snapshot.Get<bool?>("screenshots.blur");
        // Serialized full settings plus server settings and blurring serve only to detect change against the
        // previous entry.
        var serializedClientSettings = CreateMergedCacheContent(clientSettings.ToJson(), fixedServerSettings,
            blurScreenshots == true ? DynamicSettings.Empty.Update("server.blurScreenshots", blurScreenshots).Serialize() : null).Content;

        // When the fingerprint matches, the old entry keeps its ETags and only its dirty flag is
        // cleared.
        if (existing != null && serializedClientSettings == existing.SerializedClientSettings)
        {
            // optimization, content hasn't actually changed.
            existing.IsDirty = false;
            return existing;
        }

        Dictionary<int, ClientSettingsCacheContent?>? userSpecificClientSettings = null;
        ClientSettingsCacheContent? everyoneElse = null;

        if (clientSettings.Profiles != null)
        {
            // Disabled profiles are skipped, so their users fall back to everyone else's content
            // unless another enabled profile lists them.
            foreach (var profile in clientSettings.Profiles.Where(a => a.Enabled))
            {
                ClientSettingsCacheContent? profileContent;
                
                if (blurScreenshots == true)
                {
                    // With blurring on, the blur flag is written into the profile's content before
                    // that content is merged with the other parts.
                    var serializedBlurScreenshots = new DynamicSettings(profile.Content)
                        .Update("server.blurScreenshots", blurScreenshots)
                        .Serialize();

                    // Parts are merged in this order: global, profile, diagnostics, server
                    // settings; nulls and blanks are dropped.
                    profileContent = CreateMergedCacheContent(clientSettings.Global, serializedBlurScreenshots, profile.DiagnosticsSettings, fixedServerSettings);
                }
                else
                {
                    profileContent =
                        CreateMergedCacheContent(
                            clientSettings.Global,
                            profile.Content,
                            profile.DiagnosticsSettings,
                            fixedServerSettings);
                }

                // A profile without user ids becomes the fallback; if several such profiles are
                // enabled, the last one wins.
                if (profile.UserIds == null)
                {
                    everyoneElse = profileContent;
                    continue;
                }
                
                // A user listed in several enabled profiles ends up with the content of the last
                // of them.
                foreach (var userId in profile.UserIds)
                {
                    // The map is created lazily, so it stays null when no profile targets specific
                    // users.
                    userSpecificClientSettings ??= new Dictionary<int, ClientSettingsCacheContent?>();
                    userSpecificClientSettings[userId] = profileContent;
                }
            }
        }

        // Without a catch-all profile, everyone else gets the global settings, the blur flag when
        // it is on, and the server settings.
        everyoneElse ??= CreateMergedCacheContent(clientSettings.Global, blurScreenshots == true 
            ? DynamicSettings.Empty.Update("server.blurScreenshots", blurScreenshots).Serialize() 
            : null, fixedServerSettings);

        return new ClientSettingsCacheEntry(userSpecificClientSettings, everyoneElse, serializedClientSettings);
    }

    private static ClientSettingsCacheContent CreateMergedCacheContent(params string?[] contents)
    {
        // Nulls and whitespace-only parts are removed and the rest trimmed. For example, a global
        // JSON string, null and "  " leave just the trimmed global string.
        var parts = contents.WhereNotNull().Select(part => part.Trim()).Where(part => !string.IsNullOrEmpty(part)).ToArray();

        // No parts give an empty string and a single part is used verbatim without a merge. Two or
        // more parts are folded into one DynamicSettings starting from Empty and then serialized.
        var content = parts.Length switch
        {
            0 => string.Empty,
            1 => parts[0],
            _ => parts.Aggregate(DynamicSettings.Empty, (merged, part) => merged.Merge(part)).Serialize()
        };

        return CreateCacheContent(content);
    }

    private static ClientSettingsCacheContent CreateCacheContent(string content)
    {
        // Wrapped in double quotes as HTTP entity tags are written; the tag depends only on the
        // content string.
        var etag = '"' + HashHelper.GetHashAsBase64String(content) + '"';
        return new ClientSettingsCacheContent(content, etag);
    }

    private static DynamicSettings? GetServerSettingsForClient(IGlobalAppSettingsSnapshot snapshot)
    {
        var settings = DynamicSettings.Empty.UpdateOrNull(
            "workplace",
            snapshot.GetAllWorkplaceSettings(),
            null);

        var dataRetention = snapshot.GetTimelineDataRetentionSettings();
        // Retention settings are added only when explicitly enabled; null or false leaves them
        // out.
        if (dataRetention.Enabled == true)
        {
            settings = settings.UpdateOrNull("timeline.dataRetention", new
            {
                enabled = dataRetention.Enabled, 
                retentionPeriod = dataRetention.RetentionPeriod
            }, null);
        }

        // If neither step produced a different instance there is nothing to send, and null makes
        // the merge skip this part.
        return ReferenceEquals(settings, DynamicSettings.Empty) ? null : settings;
    }
}
