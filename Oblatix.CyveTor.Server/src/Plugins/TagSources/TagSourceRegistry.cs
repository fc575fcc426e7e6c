/*
 * Holds one tag source per plugin id, so sources can follow plugins being added or removed.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagSources;

public class TagSourceRegistry
{
    private readonly Dictionary<string, ITagSource> _getListItems = new();

    public void Register(string pluginId, ITagSource tagSource)
    {
        // Add throws if this plugin id is already registered.
        _getListItems.Add(pluginId, tagSource);
    }

    public void Unregister(string pluginId)
    {
        // Removing an id that was never registered does nothing.
        _getListItems.Remove(pluginId);
    }

    /// <summary>
    /// Each read copies the values into a new list.
    /// </summary>
    public IReadOnlyList<ITagSource> GetTagSources => _getListItems.Values.ToList();
}
