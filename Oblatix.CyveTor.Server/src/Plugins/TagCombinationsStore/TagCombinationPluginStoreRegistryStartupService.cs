/*
 * At startup, turns on the observer's subscription so plugins that register services afterwards
 * receive the tag combination store. Start reports Initialized at once. Stop does nothing, leaving
 * the subscription to the observer's Dispose.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreRegistryStartupService : IStartupService
{
    private readonly TagCombinationPluginStoreObserver _tagCombinationPluginStoreObserver;

    public TagCombinationPluginStoreRegistryStartupService(TagCombinationPluginStoreObserver tagCombinationPluginStoreObserver)
    {
            _tagCombinationPluginStoreObserver = tagCombinationPluginStoreObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _tagCombinationPluginStoreObserver.ObservePluginRegistrations();
        return Task.FromResult(StartupServiceStartResult.Initialized);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
