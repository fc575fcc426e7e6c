using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.CyveTor.Plugins.TagCombinationsStore;

/// <summary>
/// Stores a single tag-combination list as a whole: save replaces it, delete removes it.
/// </summary>
public interface ITagCombinationStore
{
    Task SaveAsync(StoredTagCombinations tagCombinationList, CancellationToken cancellationToken = default);

    Task<StoredTagCombinations> GetAsync(CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The ETag lets callers detect whether the stored list changed without fetching it.
    /// </summary>
    Task<string> GetETagAsync(CancellationToken cancellationToken = default);
}
