/*
 * Startup service that loads the Storage and ScreenshotStorage plugin types through
 * PluginLoadService when the server starts. Loading runs synchronously and ignores the
 * cancellation token, and stopping does nothing.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Plugins
{
    public class PluginStartupService : IStartupService
    {
        private readonly PluginLoadService _pluginLoadService;

        public PluginStartupService(PluginLoadService pluginLoadService)
        {
            _pluginLoadService = pluginLoadService;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _pluginLoadService.LoadPlugins(new[] { "Storage", "ScreenshotStorage" });
            return Task.FromResult(StartupServiceStartResult.None);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
    }
}
