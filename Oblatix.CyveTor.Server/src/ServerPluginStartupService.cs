/*
 * Startup service that loads plugins of the Server service type when the server starts. It runs
 * synchronously without checking the cancellation token, and stopping just returns a completed
 * task.
 */
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server;

public class ServerPluginStartupService : IStartupService
{
    private readonly PluginLoadService _pluginLoadService;

    public ServerPluginStartupService(PluginLoadService pluginLoadService)
    {
        _pluginLoadService = pluginLoadService;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _pluginLoadService.LoadPlugins(new[] { "Server" });

        return Task.FromResult(StartupServiceStartResult.None);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
