/*
 * Caches approved tags per tag-combination hash. Entry lifetime is read in seconds from the
 * "tagging.approvedTagsCache.maxAge" setting once, at construction. The lookup and any creation
 * happen under one lock, so concurrent callers with the same hash compute the value only once, but
 * a slow factory blocks every other caller.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

public class ApprovedTagsCache
{
    private readonly LruCache<string, ApprovedTag[]> _approvedTagsCache;
    private readonly object _syncRoot = new();

    public ApprovedTagsCache(IGlobalAppSettingsSnapshot snapshot)
    {
        _approvedTagsCache = new LruCache<string, ApprovedTag[]>(expiration: TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsCache.maxAge")));
    }

    public ApprovedTag[] GetOrCreate((string, string[]) tagCombinationsWithHash, Func<string[], ApprovedTag[]> createValue)
    {
        ApprovedTag[] approvedTags;

        var combinationsHash = tagCombinationsWithHash.Item1;
        lock (_syncRoot)
        {
            if (_approvedTagsCache.TryGetValue(combinationsHash, out approvedTags!))
            {
                return approvedTags;
            }
            
            approvedTags = createValue(tagCombinationsWithHash.Item2);
            _approvedTagsCache.Add(combinationsHash, approvedTags);
        }

        return approvedTags;
    }
}
