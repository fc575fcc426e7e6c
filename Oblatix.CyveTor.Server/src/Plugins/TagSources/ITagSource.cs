namespace Oblatix.CyveTor.Server.Plugins.TagSources;

/// <summary>
/// A plugin's tag combinations (projects, tasks...), read from its cache; RefreshAsync reloads the
/// cache from the outside service.
/// </summary>
public interface ITagSource
{
    IAsyncEnumerable<TagCombination> GetAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
