namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// The tags that a plugin's tag combinations start with.
/// </summary>
public interface IStartingTagsReader
{
    string[] GetStartingTags();
}
