using Oblatix.CyveTor.Server.Plugins.Connections;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports.Database;

namespace CyveTor.Server.Plugins.ConnectWisePSA;

public class ConnectWisePluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The links' path segment; it must match the controller's route "ui-api/connectwise".
        services.AddSingleton(new ConnectionUrls("connectwise"));

        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ConnectWiseStartingTagsReader>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<IDataProvider, DataProvider>();
        services.AddSingleton<TagCombinationsCache>();
        services.AddSingleton<ConnectWiseTagSource>();
        services.AddSingleton<ConnectWiseTagCombinationsUpdater>();
        services.AddSingleton<ConnectWiseTagCombinationsScheduler>();

        services.AddSingleton<SyncService>();
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<SyncReportService>();
        services.AddSingleton<TagDaySummaryReader>();
        services.AddSingleton<ConnectWiseUpdater>();
        services.AddSingleton<ConnectWiseSyncReportDatabase>();
        services.AddSingleton<ConnectWiseSyncedTimeEntriesProvider>();
        services.AddSingleton<ConnectWiseSyncedTimeEntriesDatabase>();
        // Each database is also an IDocumentDatabase, resolved to the same instance.
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<ConnectWiseSyncReportDatabase>());
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<ConnectWiseSyncedTimeEntriesDatabase>());
    }
}
