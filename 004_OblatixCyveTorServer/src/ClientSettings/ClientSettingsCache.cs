/*
 * Hands out the merged settings for a user from one cached entry guarded by a single lock. Each
 * Get lets the updater rebuild the entry when it is absent or dirty. A settings-scope update only
 * sets the dirty flag, so the rebuild waits for the next read.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings;

public class ClientSettingsCache : IClientSettingsCache
{
    public ClientSettingsCache(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
        appSettings.ScopeUpdatedObservable.SafeSubscribe(OnScopeUpdated);
    }

    public ClientSettingsCacheContent Get(int userId)
    {
        lock (_syncRoot)
        {
            _cache = ClientSettingsCacheUpdater.UpdateCache(_cache, _appSettings);
            // Users listed in a profile get that profile's content; all others get EveryoneElse,
            // including when no user map exists.
            return _cache.UserSpecific?.GetValueOrDefault(userId) ?? _cache.EveryoneElse;
        }
    }
    
    private void OnScopeUpdated(SettingsScope scope)
    {
        lock (_syncRoot)
        {
            // Before the first Get there is no entry to mark, and that Get builds one anyway.
            if (_cache != null)
            {
                _cache.IsDirty = true;
            }
        }
    }

    private readonly GlobalAppSettings _appSettings;
    private ClientSettingsCacheEntry? _cache;
    private readonly object _syncRoot = new();
}
