/*
 * Keeps each user's stored tag combinations in an LRU cache whose entries expire after one hour.
 * With multitenancy on, the key is the current user's id; otherwise it is a fixed key. GetAsync
 * answers from the cache, or on a miss loads from ITagCombinationStore and caches any non-null
 * result. The remove, delete and update methods change one entry, and a null user id maps to the
 * fixed key.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public class TagCombinationsCache
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;
    private readonly LruCache<int?, TagCombinationsCacheObject> _cache = new(expiration: TimeSpan.FromHours(1));
    /// <summary>
    /// Shared key for the single-tenant case; every method that takes a null id maps it to this
    /// value.
    /// </summary>
    private const int NoTenantUserId = -1;

    public TagCombinationsCache(
        IMultitenancySettings multitenancySettings,
        IUserAccessor userAccessor,
        ITagCombinationStore tagCombinationStore)
    {
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _tagCombinationStore = tagCombinationStore;
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        var userId = _multitenancySettings.Enabled ? _userAccessor.User.UserId : NoTenantUserId;

        if (_cache.TryGetValue(userId, out var cachedIssues))
        {
            return cachedIssues.TagCombinations;
        }

        var storedTagCombinations = await _tagCombinationStore.GetAsync(cancellationToken).ConfigureAwait(false);

        // A null result is not cached, so each later call queries the store again until data
        // exists.
        if (storedTagCombinations == null)
        {
            return null;
        }

        UpdateCache(new TagCombinationsCacheObject(userId, storedTagCombinations));
        return storedTagCombinations;
    }

    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        var id = userId ?? NoTenantUserId;

        if (_cache.TryGetValue(id, out _))
        {
            _cache.Remove(id);
        }

        // The store's delete takes no user id, so the store itself decides which data is removed.
        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        // Keyed by the object's OwnerId rather than the current user, so a caller can fill another
        // user's entry.
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}
