/*
 * Keeps stored tag combinations in memory in front of ITagCombinationStore, in an LRU cache built
 * with a one-hour expiration. With multitenancy enabled, the key is the current user's id;
 * otherwise every caller shares the key -1. GetAsync serves a cached entry when one is present,
 * and otherwise loads from the store and caches any non-null result. UpdateCache and
 * InvalidateCache let writers keep the cache in step with the store.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

public class TagCombinationsCache
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;
    private readonly LruCache<int?, TagCombinationsCacheObject> _cache;

    /// <summary>
    /// Used when multitenancy is off or a null id is given, so null itself never becomes a cache
    /// key.
    /// </summary>
    private const int NoTenantUserId = -1;

    public TagCombinationsCache(IMultitenancySettings multitenancySettings, IUserAccessor userAccessor, ITagCombinationStore tagCombinationStore)
    {
        var cacheTimeOut = TimeSpan.FromHours(1);
        _cache = new LruCache<int?, TagCombinationsCacheObject>(expiration: cacheTimeOut);
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _tagCombinationStore = tagCombinationStore;
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        var userId = _multitenancySettings.Enabled ? _userAccessor.User.UserId : NoTenantUserId;
        if (_cache.TryGetValue(userId, out var value))
            return value.TagCombinations;

        var cachedValue = await _tagCombinationStore.GetAsync(cancellationToken).ConfigureAwait(false);

        // A null store result is not cached, so the next call asks the store again.
        if (cachedValue == null) return null;

        UpdateCache(new TagCombinationsCacheObject(userId, cachedValue));

        return cachedValue;
    }

    /// <summary>
    /// Removes this user's cache entry, with null mapping to -1, and then calls the store's
    /// DeleteAsync, which is given no user id.
    /// </summary>
    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        var tenantUserId = userId ?? NoTenantUserId;
        if (_cache.TryGetValue(tenantUserId, out _))
            _cache.Remove(tenantUserId);

        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        // The key comes from OwnerId, with null mapping to -1. A caller must pass the same owner
        // id that GetAsync would compute, or GetAsync will not find the entry.
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}

/// <summary>
/// Pairs the owning user id with the combinations cached for that user.
/// </summary>
public record TagCombinationsCacheObject(int? OwnerId, StoredTagCombinations TagCombinations);
