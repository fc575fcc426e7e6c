/*
 * Streams tag combinations from every registered tag source in turn and refreshes those sources
 * one after another. Each method takes the registry's list of sources once at the start, so
 * registrations made during a run are not seen. EnumeratorCancellation lets a token given through
 * WithCancellation reach each source.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.Plugins.TagSources;

public class TagSourceService
{
    private readonly TagSourceRegistry _tagSourceRegistry;

    public TagSourceService(TagSourceRegistry tagSourceRegistry)
    {
        _tagSourceRegistry = tagSourceRegistry;
    }

    public async IAsyncEnumerable<TagCombination> GetTagCombinationsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Sources are read one after another, so a slow source delays all later ones, and an
        // exception ends the whole stream.
        foreach (var tagSource in _tagSourceRegistry.GetTagSources)
        {
            await foreach (var tagCombination in tagSource.GetAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return tagCombination;
            }
        }
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // Refreshes run one at a time in registry order, and a failing refresh skips the rest.
        foreach (var tagSource in _tagSourceRegistry.GetTagSources)
        {
            await tagSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
