/*
 * Wires the FreshBooks plugin into the host inside its constructor, whose parameters come from
 * dependency injection. It registers the connection provider and tag source under Id and
 * configures both document databases. It then hands the sync and tag-combination schedulers to the
 * scheduler registry and registers the starting-tags reader with the validator.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.FreshBooks.DataAccess;
using CyveTor.Server.Plugins.FreshBooks.Reporting.Database;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Freshbooks.Sync;

namespace CyveTor.Server.Plugins.FreshBooks;

[Plugin]
public class FreshBooksPlugin
{
    /// <summary>
    /// Key used for every registration below and by the controller to find the plugin's service
    /// provider. Changing it in one place splits those lookups apart.
    /// </summary>
    public static readonly string Id = "CyveTor.Server.FreshBooks";
    public static readonly string IconName = "freshbooks.svg";

    public FreshBooksPlugin(
        ConnectionRegistry pluginAppRegistry,
        ConnectionProvider connectionProvider,
        TagSourceRegistry tagSourceRegistry,
        PluginSchedulerRegistry pluginSchedulerRegistry,
        FreshBooksTagSource tagSource,
        FreshBooksTagCombinationsScheduler tagCombinationsScheduler,
        FreshBooksSyncReportDatabase syncReportDatabase,
        FreshBooksSyncedTimeEntriesDatabase syncedTimeEntriesDatabase,
        SyncScheduler syncScheduler,
        StartingTagsValidator startingTagsValidator,
        FreshBooksStartingTagsReader freshBooksStartingTagsReader)
    {
        pluginAppRegistry.Register(Id, connectionProvider);
        tagSourceRegistry.Register(Id, tagSource);

        syncReportDatabase.Configure();
        syncedTimeEntriesDatabase.Configure();

        pluginSchedulerRegistry.Register(Id, syncScheduler, tagCombinationsScheduler);
        startingTagsValidator.Register(Id, freshBooksStartingTagsReader);
    }
}
