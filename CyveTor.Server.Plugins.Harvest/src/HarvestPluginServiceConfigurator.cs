using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.Harvest.Authentication;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using CyveTor.Server.Plugins.Harvest.Reporting;
using CyveTor.Server.Plugins.Harvest.Reporting.Database;
using CyveTor.Server.Plugins.Harvest.Settings;
using CyveTor.Server.Plugins.Harvest.Sync;
using CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Harvest.Sync.Update;

namespace CyveTor.Server.Plugins.Harvest;

public class HarvestPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The links' path segment; it must match the controller's route "ui-api/harvest".
        services.AddSingleton(new ConnectionUrls("harvest"));

        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<AccessTokenCache>();

        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<HarvestStartingTagsReader>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<TagCombinationsCache>();
        services.AddSingleton<HarvestTagSource>();
        services.AddSingleton<HarvestTagCombinationsUpdater>();
        services.AddSingleton<HarvestTagCombinationsScheduler>();

        services.AddSingleton<SyncService>();
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<SyncReportService>();
        services.AddSingleton<TagDaySummaryReader>();
        services.AddSingleton<HarvestUpdater>();
        services.AddSingleton<HarvestSyncReportDatabase>();
        services.AddSingleton<HarvestSyncedTimeEntriesProvider>();
        services.AddSingleton<HarvestSyncedTimeEntriesDatabase>();
        // Each database is also an IDocumentDatabase, resolved to the same instance.
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<HarvestSyncReportDatabase>());
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<HarvestSyncedTimeEntriesDatabase>());
    }
}
