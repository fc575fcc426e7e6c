using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.Reporting.Database;
using CyveTor.Server.Plugins.Scoro.Settings;
using CyveTor.Server.Plugins.Scoro.Sync;
using CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;

namespace CyveTor.Server.Plugins.Scoro;

/// <summary>
/// Built by the host; the constructor registers the plugin's parts with the server.
/// </summary>
[Plugin]
public class ScoroPlugin
{
    public static readonly string Id = "CyveTor.Server.Scoro";
    public static readonly string IconName = "scoro.svg";

    public ScoroPlugin(
        ConnectionRegistry connectionRegistry,
        ConnectionProvider connectionProvider,
        TagSourceRegistry tagSourceRegistry,
        ScoroTagSource tagSource,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        ScoroTagCombinationsScheduler tagCombinationsScheduler,
        SyncScheduler syncScheduler,
        ScoroSyncReportDatabase syncReportDatabase,
        ScoroSyncedTimeEntriesDatabase syncedTimeEntriesDatabase,
        StartingTagsValidator startingTagsValidator,
        ScoroStartingTagsReader startingTagsReader)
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
