using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

/// <summary>
/// Reads of the cache happen only inside the lock, so the analyzer warning about inconsistent
/// synchronization is silenced on purpose.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
public class ApprovedTagsContainerCache
{
    private readonly LruCache<string, ApprovedTagsContainer> _tagCombinationCache;
    
    private readonly object _syncRoot = new();

    public ApprovedTagsContainerCache(IGlobalAppSettingsSnapshot snapshot)
    {
        // Entries expire after the configured max age in seconds; the first argument is left null.
        _tagCombinationCache = new LruCache<string, ApprovedTagsContainer>(
            null,
            TimeSpan.FromSeconds(snapshot.Get<int>("tagging.approvedTagsContainerCache.maxAge")));
    }

    // As an optimization, we use the hash of all tag combinations to determine if the cache is valid.
    // It is a very lightweight, approximate validation, but can avoid expensive checks on every call.
    public ApprovedTagsContainer GetOrCreate((string Hash, string[] TagCombinations) tagCombinationsWithHash, Func<ApprovedTagsContainer> createContainer)
    {
        // Only the hash is the key; two different combination lists with equal hashes share one
        // container.
        var (hash, _) = tagCombinationsWithHash;

        ApprovedTagsContainer container;
        lock (_syncRoot)
        {
            // The factory runs while the lock is held, so concurrent callers with the same hash
            // build the container only once, but callers with other hashes wait for it.
            if (_tagCombinationCache.TryGetValue(hash, out container))
                return container;
            
            container = createContainer();
            _tagCombinationCache.Add(hash, container);
        }
        
        return container;
    }
}
