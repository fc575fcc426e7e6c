using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using CyveTor.Server.Plugins.Harvest.Reporting.Database;
using CyveTor.Server.Plugins.Harvest.Settings;
using CyveTor.Server.Plugins.Harvest.Sync;
using CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;

namespace CyveTor.Server.Plugins.Harvest;

/// <summary>
/// Built by the host; the constructor registers the plugin's parts with the server.
/// </summary>
[Plugin]
public class HarvestPlugin
{
    public static readonly string Id = "CyveTor.Server.Harvest";
    public static readonly string IconName = "harvest.svg";

    public HarvestPlugin(
        ConnectionRegistry connectionRegistry,
        ConnectionProvider connectionProvider,
        TagSourceRegistry tagSourceRegistry,
        HarvestTagSource tagSource,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        HarvestTagCombinationsScheduler tagCombinationsScheduler,
        SyncScheduler syncScheduler,
        HarvestSyncReportDatabase syncReportDatabase,
        HarvestSyncedTimeEntriesDatabase syncedTimeEntriesDatabase,
        StartingTagsValidator startingTagsValidator,
        HarvestStartingTagsReader startingTagsReader)
    {
        connectionRegistry.Register(Id, connectionProvider);
        tagSourceRegistry.Register(Id, tagSource);
        // The document databases are configured before the schedulers, which read and write them.
        syncReportDatabase.Configure();
        syncedTimeEntriesDatabase.Configure();
        pluginSchedulerRegistry.Register(Id, syncScheduler, tagCombinationsScheduler);
        startingTagsValidator.Register(Id, startingTagsReader);
    }
}
