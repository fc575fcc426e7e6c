/*
 * Maps each plugin id to its schedulers, so that unregistering the plugin stops them and drops the
 * entry.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

public class PluginSchedulerRegistry
{
    public readonly Dictionary<string, IPluginScheduler[]> Schedulers = new();

    public void Register(string pluginId, params IPluginScheduler[] schedulers)
    {
        Schedulers.Add(pluginId, schedulers);
    }

    public void Unregister(string pluginId)
    {
        // The indexer throws for an unknown id before anything is stopped or removed.
        Schedulers[pluginId].Each(x => x.Stop());
        Schedulers.Remove(pluginId);
    }
}
