using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

/// <summary>
/// Same locking pattern as the container cache: every cache access is inside the lock.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
public class ApprovedTagsCache
{
    private readonly LruCache<string, ApprovedTag[]> _tagCombinationCache;
    
    private readonly object _syncRoot = new();

    public ApprovedTagsCache(IGlobalAppSettingsSnapshot snapshot)
    {
        // Max age comes from a typed settings key, in seconds.
        _tagCombinationCache = new LruCache<string, ApprovedTag[]>(
            null,
            TimeSpan.FromSeconds(snapshot.Get<int>(AppSettingKey.TaggingApprovedTagsCacheMaxAgeSeconds)));
    }
    
    // As an optimization, we use the hash of all tag combinations to determine if the cache is valid.
    // It is a very lightweight, approximate validation, but can avoid expensive checks on every call.
    public ApprovedTag[] GetOrCreate((string Hash, string[] TagCombinations) tagCombinationsWithHash, Func<string[], ApprovedTag[]> createContainer)
    {
        // The combinations are passed to the factory so it parses exactly the list whose hash is
        // used as key.
        var (hash, tagCombinations) = tagCombinationsWithHash;

        ApprovedTag[] container;
        lock (_syncRoot)
        {
            if (_tagCombinationCache.TryGetValue(hash, out container))
                return container;
            
            // Creation runs under the lock; a slow or throwing factory blocks other callers, and a
            // throw leaves nothing cached.
            container = createContainer(tagCombinations);
            _tagCombinationCache.Add(hash, container);
        }
        
        return container;
    }
}
