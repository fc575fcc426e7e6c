/*
 * Keeps the stored tag combinations per user id in an LRU cache, reading the store only on a miss.
 * With multitenancy off, every caller shares key -1. The nullable ids taken by the other methods
 * map null to that same key. A null result from the store is not cached, so later calls query the
 * store again.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

public record TagCombinationsCacheObject(
    int? OwnerId,
    StoredTagCombinations TagCombinations);

public class TagCombinationsCache
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;

    private readonly LruCache<int?, TagCombinationsCacheObject> _cache = new(expiration: TimeSpan.FromHours(1) );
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
        // The current user's id is read only in multitenant mode, so the single-tenant path never
        // uses the user accessor.
        var userId = _multitenancySettings.Enabled ? _userAccessor.User.UserId : NoTenantUserId;

        if (_cache.TryGetValue(userId, out var value))
        {
            return value.TagCombinations;
        }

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
        var userIdOrNotTenant = userId ?? NoTenantUserId;

        if (_cache.TryGetValue(userIdOrNotTenant, out _))
        {
            _cache.Remove(userIdOrNotTenant);
        }
            
        // The store is deleted even when nothing was cached, and DeleteAsync receives no user id.
        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        // A null owner maps to -1, and an existing entry for that key is overwritten.
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}
