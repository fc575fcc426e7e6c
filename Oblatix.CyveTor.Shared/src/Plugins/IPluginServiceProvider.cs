namespace Oblatix.CyveTor.Shared.Plugins;

/// <summary>
/// Gives the service provider that a loaded plugin's own services were built into.
/// </summary>
public interface IPluginServiceProvider
{
    /// <summary>
    /// Null when no plugin of that id is loaded.
    /// </summary>
    IServiceProvider? GetServiceProvider(string pluginId);
}
