using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Shared.Plugins;

/// <summary>
/// Raised while a plugin's own services are being registered, so that the server can add services
/// to every plugin.
/// </summary>
public class PluginServicesRegistering
{
    public PluginServicesRegistering(string pluginId, IServiceCollection services)
    {
        PluginId = pluginId;
        Services = services;
    }

    public string PluginId { get; }

    public IServiceCollection Services { get; }
}
