/*
 * Registers the Asana plugin's parts with the host when the plugin is constructed: its connection
 * provider, its starting-tags reader, its tag source and its scheduler list, all keyed by Id.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.Asana.DataAccess;
using CyveTor.Server.Plugins.Asana.Settings;

namespace CyveTor.Server.Plugins.Asana;

[Plugin]
public class AsanaPlugin
{
    /// <summary>
    /// Id keys every registration below and the controller's lookup of the plugin's own service
    /// provider, so changing it separates those from each other.
    /// </summary>
    public static readonly string Id = "CyveTor.Server.Asana";
    public static readonly string IconName = "asana.svg";

    public AsanaPlugin(
        ConnectionRegistry pluginAppRegistry,
        TagSourceRegistry tagSourceRegistry,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        StartingTagsValidator startingTagsValidator,
        ConnectionProvider connectionProvider,
        AsanaStartingTagsReader startingTagsReader,
        AsanaTagSource tagSource,
        AsanaTagCombinationsScheduler tagCombinationsScheduler)
    {
        pluginAppRegistry.Register(Id, connectionProvider);
        startingTagsValidator.Register(Id, startingTagsReader);
        tagSourceRegistry.Register(Id, tagSource);
        // Schedulers are registered as a collection, which here holds just the tag-combinations
        // scheduler.
        pluginSchedulerRegistry.Register(Id,
            [
                tagCombinationsScheduler,
            ]
        );
    }
}
