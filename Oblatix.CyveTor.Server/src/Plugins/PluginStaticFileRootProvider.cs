/*
 * Maps each active installed plugin's id to the wwwroot folder under its root directory, so static
 * files can be served per plugin. The map is built once, on the first lookup, and plugin ids
 * compare case-insensitively.
 */
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Server.Plugins;

public class PluginStaticFileRootProvider
{
    private readonly Lazy<Dictionary<string, string>> _roots;

    public PluginStaticFileRootProvider(PluginManager pluginManager)
    {
        // Because the query is deferred and cached, plugins activated or deactivated after the
        // first GetRoot call are not reflected.
        _roots = new Lazy<Dictionary<string, string>>(() =>
        {
            return pluginManager.GetInstalledPlugins()
                .Where(p => p.State == PluginState.Active)
                .ToDictionary(p => p.Spec.Id, p => Path.Combine(p.RootDir, "wwwroot"),
                    StringComparer.OrdinalIgnoreCase);
        });
    }

    public string GetRoot(string pluginId)
    {
        // An unknown or inactive plugin id yields null despite the non-nullable return type.
        return _roots.Value.GetValueOrDefault(pluginId)!;
    }
}
