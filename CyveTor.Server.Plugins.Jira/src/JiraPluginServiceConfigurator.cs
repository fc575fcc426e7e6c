/*
 * Builds the plugin's own service container, registering every type as a singleton, so the
 * controller, the plugin class and the schedulers share one instance of each. JiraController
 * resolves its services from this container through the plugin service provider, so a type missing
 * here comes back as null there. ConnectionUrls is created directly with the fixed segment "jira",
 * the same segment used in the controller's route. JiraSyncReportDatabase is also exposed as
 * IDocumentDatabase through a factory, so both service types resolve to one object.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Shared.DocumentDb;
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using CyveTor.Server.Plugins.Jira.Reporting;
using CyveTor.Server.Plugins.Jira.Settings;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Jira.Sync;
using Microsoft.Extensions.DependencyInjection;
using CyveTor.Server.Plugins.Jira.Sync.Update;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Jira;

public class JiraPluginServiceConfigurator: IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		// A pre-built instance is registered here, because the other services get their
		// constructor arguments from the container and ConnectionUrls needs this string.
		services.AddSingleton(new ConnectionUrls("jira"));
		services.AddSingleton<ConnectionProvider>();
		services.AddSingleton<SettingsService>();
		services.AddSingleton<DataProvider>();
		services.AddSingleton<DataAccessApi>();
		
        services.AddSingleton<AuthenticationSessionService>();
		services.AddSingleton<ServerAuthenticationSessionService>();
		services.AddSingleton<ServerAuthenticationService>();
		services.AddSingleton<AuthenticationApi>();
		services.AddSingleton<AuthenticationService>();
		services.AddSingleton<AccessTokenCache>();
		
		services.AddSingleton<JiraTagSource>();
		services.AddSingleton<TagCombinationsCache>();
		services.AddSingleton<JiraTagCombinationsUpdater>();
		services.AddSingleton<JiraTagCombinationsScheduler>();
		
		services.AddSingleton<TagDaySummaryReader>();
		services.AddSingleton<SyncService>();
		services.AddSingleton<SyncScheduler>();
		services.AddSingleton<JiraUpdater>();
		
		services.AddSingleton<JiraSyncReportDatabase>();
		// Forwarding through GetRequiredService keeps a single database instance; registering the
		// concrete type twice would create two.
		services.AddSingleton<IDocumentDatabase>(x => x.GetRequiredService<JiraSyncReportDatabase>());
		services.AddSingleton<SyncReportService>();
		
		services.AddSingleton<JiraReportMailSender>();
		services.AddSingleton<JiraReportFileGenerator>();
		
		services.AddSingleton<JiraStartingTagsValidator>();
	}
}
