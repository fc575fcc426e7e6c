using Oblatix.CyveTor.Server.Plugins.Connections;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.Reporting;
using CyveTor.Server.Plugins.Scoro.Reporting.Database;
using CyveTor.Server.Plugins.Scoro.Settings;
using CyveTor.Server.Plugins.Scoro.Sync;
using CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Scoro.Sync.Update;

namespace CyveTor.Server.Plugins.Scoro;

public class ScoroPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // The links' path segment; it must match the controller's route "ui-api/scoro".
        services.AddSingleton(new ConnectionUrls("scoro"));

        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ScoroStartingTagsReader>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<TagCombinationsCache>();
        services.AddSingleton<ScoroTagSource>();
        services.AddSingleton<ScoroTagCombinationsUpdater>();
        services.AddSingleton<ScoroTagCombinationsScheduler>();

        services.AddSingleton<SyncService>();
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<SyncReportService>();
        services.AddSingleton<TagDaySummaryReader>();
        services.AddSingleton<ScoroUpdater>();
        services.AddSingleton<ScoroSyncReportDatabase>();
        services.AddSingleton<ScoroSyncedTimeEntriesProvider>();
        services.AddSingleton<ScoroSyncedTimeEntriesDatabase>();
        // Each database is also an IDocumentDatabase, resolved to the same instance.
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<ScoroSyncReportDatabase>());
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<ScoroSyncedTimeEntriesDatabase>());
    }
}
