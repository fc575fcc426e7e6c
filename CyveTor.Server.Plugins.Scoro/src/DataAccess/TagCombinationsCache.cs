/*
 * Keeps an in-memory, per-user copy of the stored tag combinations in front of the tag combination
 * store. Reads are keyed by the current user's id when multitenancy is enabled and by a shared
 * sentinel otherwise. On a miss, a read falls back to the store and caches the result. Callers can
 * drop an entry, replace one, or remove it together with the stored data.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Scoro.DataAccess;

public record TagCombinationsCacheObject(int? OwnerId, StoredTagCombinations TagCombinations);

public class TagCombinationsCache
{
    /// <summary>
    /// The cache is constructed with a one-hour expiration and keyed by user id.
    /// </summary>
    private readonly LruCache<int?, TagCombinationsCacheObject> _cache = new(expiration: TimeSpan.FromHours(1));
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ITagCombinationStore _tagCombinationStore;
    private const int NoTenantUserId = -1;

    public TagCombinationsCache(IMultitenancySettings multitenancySettings, IUserAccessor userAccessor, ITagCombinationStore tagCombinationStore)
    {
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _tagCombinationStore = tagCombinationStore;
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        // With multitenancy off, every caller shares key -1. UpdateCache and the delete and
        // invalidate methods map a null owner to that same key.
        var userId = _multitenancySettings.Enabled ? _userAccessor.User.UserId : NoTenantUserId;

        if (_cache.TryGetValue(userId, out TagCombinationsCacheObject? tagCombinations))
        {
            return tagCombinations.TagCombinations;
        }

        var latestTagCombinations = await _tagCombinationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // A null store result is returned without being cached, so the next call queries the store
        // again.
        if (latestTagCombinations == null)
        {
            return null;
        }

        UpdateCache(new(userId, latestTagCombinations));

        return latestTagCombinations;
    }

    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        var _userId = userId ?? NoTenantUserId;
        if (_cache.TryGetValue(_userId, out TagCombinationsCacheObject? tagCombinations))
        {
            _cache.Remove(_userId);
        }

        // The store delete runs whether or not an entry was cached, and it receives no user id.
        await _tagCombinationStore.DeleteAsync().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        _cache.Remove(userId ?? NoTenantUserId);
    }

    public void UpdateCache(TagCombinationsCacheObject savedTagCombination)
    {
        _cache[savedTagCombination.OwnerId ?? NoTenantUserId] = savedTagCombination;
    }
}
