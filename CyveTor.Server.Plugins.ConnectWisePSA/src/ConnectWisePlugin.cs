using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports.Database;

namespace CyveTor.Server.Plugins.ConnectWisePSA;

/// <summary>
/// Built by the host; the constructor registers the plugin's parts with the server.
/// </summary>
[Plugin]
public class ConnectWisePlugin
{
    public static readonly string Id = "CyveTor.Server.ConnectWisePSA";
    public static readonly string IconName = "connectwise.svg";

    /// <summary>
    /// The clientId that every call to ConnectWise's API carries.
    /// </summary>
    public static readonly string ClientId = Id;

    public ConnectWisePlugin(
        ConnectionRegistry connectionRegistry,
        ConnectionProvider connectionProvider,
        TagSourceRegistry tagSourceRegistry,
        ConnectWiseTagSource tagSource,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        ConnectWiseTagCombinationsScheduler tagCombinationsScheduler,
        SyncScheduler syncScheduler,
        ConnectWiseSyncReportDatabase syncReportDatabase,
        ConnectWiseSyncedTimeEntriesDatabase syncedTimeEntriesDatabase,
        StartingTagsValidator startingTagsValidator,
        ConnectWiseStartingTagsReader startingTagsReader)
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
