/*
 * Keeps stored tag combinations in memory per user for an hour, in front of the tag combination
 * store. With multitenancy enabled, the key is the current user's id; otherwise every caller
 * shares the key -1. A null result from the store is not cached, so the next call asks the store
 * again. Callers keep the cache in step with saves through UpdateCache and InvalidateCache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Jira.DataAccess;

public record TagCombinationsCacheObject(int? OwnerId, StoredTagCombinations? TagCombinations);

public class TagCombinationsCache
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;

    /// <summary>
    /// Entries are created with a one-hour expiration. Null owner ids are mapped to NoTenantUserId
    /// before any lookup.
    /// </summary>
    private readonly LruCache<int?, TagCombinationsCacheObject> _cache = new(expiration: TimeSpan.FromHours(1));

    /// <summary>
    /// This sentinel key is used in single-tenant mode and for null user ids. For example,
    /// InvalidateCache(null) removes key -1.
    /// </summary>
    private const int NoTenantUserId = -1;

    public TagCombinationsCache(
        IMultitenancySettings multitenancySettings,
        IUserAccessor userAccessor,
        ITagCombinationStore tagCombinationStore
    )
    {
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _tagCombinationStore = tagCombinationStore;
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        var userId = _multitenancySettings.Enabled ? _userAccessor.User.UserId : NoTenantUserId;

        if (_cache.TryGetValue(userId, out var cachedResult))
        {
            return cachedResult.TagCombinations;
        }

        // On a cache miss the store is read, and a null result returns early without creating an
        // entry.
        var tagCombinations = await _tagCombinationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (tagCombinations is null)
        {
            return null;
        }

        UpdateCache(new TagCombinationsCacheObject(userId, tagCombinations));
        return tagCombinations;
    }

    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        var cacheUserId = userId ?? NoTenantUserId;
        if (_cache.TryGetValue(cacheUserId, out _))
        {
            _cache.Remove(cacheUserId);
        }

        // DeleteAsync receives no user id, so the store call is not scoped by the userId argument;
        // only the cache removal is.
        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        // Assigning through the indexer overwrites any existing entry for the same owner, with a
        // null OwnerId stored under -1.
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}
