/*
 * Registers each FreshBooks service as a singleton in the plugin's service collection, which the
 * controller later reads through the plugin service provider. As a result, one instance of each is
 * shared by all requests and by the schedulers.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.FreshBooks;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.FreshBooks.Authentication;
using CyveTor.Server.Plugins.FreshBooks.DataAccess;
using CyveTor.Server.Plugins.FreshBooks.Reporting;
using CyveTor.Server.Plugins.FreshBooks.Reporting.Database;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using CyveTor.Server.Plugins.FreshBooks.Sync;
using CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries;
using CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.FreshBooks.Sync.Update;
using CyveTor.Server.Plugins.Freshbooks.Sync;

namespace CyveTor.Server.Plugins.FreshBooks;

public class FreshBooksPluginServiceConfigurator: IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // ConnectionUrls is built from Urls.PluginRoot, the same freshbooks segment that appears
        // in the controller's route.
        services.AddSingleton(new ConnectionUrls(Urls.PluginRoot));
        services.AddSingleton<SettingsService>();

        services.AddSingleton<AuthenticationSessionService>();
        services.AddSingleton<ServerAuthenticationSessionService>();
        services.AddSingleton<ServerAuthenticationService>();
        services.AddSingleton<AuthenticationApi>();
        services.AddSingleton<AuthenticationService>();
        services.AddSingleton<AccessTokenCache>();

        services.AddSingleton<ConnectionProvider>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<DataProvider>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<FreshBooksTagSource>();
        services.AddSingleton<TagCombinationsCache>();

        services.AddSingleton<SyncService>();
        // The scheduler is resolved from this container, so it shares the single SyncService
        // instance that the controller's manual sync also uses.
        services.AddSingleton<SyncScheduler>();

        services.AddSingleton<SyncReportService>();
        services.AddSingleton<TagDaySummaryReader>();
        services.AddSingleton<FreshBooksUpdater>();
        services.AddSingleton<FreshBooksSyncReportDatabase>();
        // The sync-report database is also exposed as IDocumentDatabase by forwarding to the
        // existing singleton, so both service types resolve to one instance instead of two.
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<FreshBooksSyncReportDatabase>());

        services.AddSingleton<FreshBooksTagCombinationsUpdater>();
        services.AddSingleton<FreshBooksTagCombinationsScheduler>();

        services.AddSingleton<FreshBooksSyncedTimeEntriesProvider>();
        services.AddSingleton<FreshBooksSyncedTimeEntriesDatabase>();
        // This is a second IDocumentDatabase registration. Resolving
        // IEnumerable<IDocumentDatabase> yields both databases, while resolving a single
        // IDocumentDatabase yields this last one.
        services.AddSingleton<Oblatix.CyveTor.Shared.DocumentDb.IDocumentDatabase>(x => x.GetRequiredService<FreshBooksSyncedTimeEntriesDatabase>());

        services.AddSingleton<FreshBooksStartingTagsReader>();
    }
}
