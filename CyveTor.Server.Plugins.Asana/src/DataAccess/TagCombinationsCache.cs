/*
 * Caches stored tag combinations in memory in an LruCache, keyed by the current user's id when
 * multitenancy is enabled and by a shared -1 key otherwise. GetAsync reads through to the store on
 * a miss and caches what it finds. InvalidateCache and DeleteFromCacheAndDatabaseAsync drop
 * entries, and UpdateCache writes them.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

public class TagCombinationsCache
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;

    private readonly LruCache<int?, TagCombinationsCacheObject> _cache = new(default, TimeSpan.FromHours(1));
    /// <summary>
    /// Null owner ids also map to this key, so a null id and -1 address the same entry.
    /// </summary>
    private const int NoTenantUserId = -1;

    public TagCombinationsCache(IMultitenancySettings multitenancySettings, IUserAccessor userAccessor, ITagCombinationStore tagCombinationStore)
    {
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _tagCombinationStore = tagCombinationStore;
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        // With multitenancy on, a current user must exist; the null-forgiving operator does not
        // guard against a missing one.
        var userId = _multitenancySettings.Enabled ? _userAccessor.User!.UserId : NoTenantUserId;

        if (_cache.TryGetValue(userId, out var cacheObject))
        {
            return cacheObject.TagCombinations;
        }

        var storedResult = await _tagCombinationStore.GetAsync(cancellationToken).ConfigureAwait(false);

        // A null result is not cached, so each later call queries the store again.
        if (storedResult == null)
        {
            return null;
        }

        UpdateCache(new TagCombinationsCacheObject(userId, storedResult));

        return storedResult;
    }

    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        var id = userId ?? NoTenantUserId;

        // The entry is removed before the store delete is awaited.
        if (_cache.TryGetValue(id, out _))
        {
            _cache.Remove(id);
        }

        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        // The next GetAsync for this user reloads from the store.
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        // Overwrites any existing entry: OwnerId 7 goes under key 7, and a null OwnerId goes under
        // -1.
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}

public record TagCombinationsCacheObject(int? OwnerId, StoredTagCombinations TagCombinations);
