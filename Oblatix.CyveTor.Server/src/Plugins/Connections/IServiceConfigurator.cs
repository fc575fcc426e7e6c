using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// Fills a plugin's own service collection when the plugin loads.
/// </summary>
public interface IServiceConfigurator
{
    void ConfigureServices(IServiceCollection services);
}
