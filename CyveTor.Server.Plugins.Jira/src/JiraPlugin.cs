/*
 * Registers the Jira plugin with the host when it is constructed: its connection provider, tag
 * source, two schedulers and starting-tags validator are registered under JiraPlugin.Id, and the
 * sync report database is configured. All of this happens in the constructor, so nothing is
 * registered until the host creates the class.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using CyveTor.Server.Plugins.Jira.Sync;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.Jira;

[Plugin]
public class JiraPlugin
{
	/// <summary>
	/// This Id is the key for every registry below, for the controller's service-provider lookup
	/// and for the plugin-wide UnscheduleAsync call in SettingsService.
	/// </summary>
	public static readonly string Id = "CyveTor.Server.Jira";
	public static readonly string IconName = "jira.svg";

	public JiraPlugin(ConnectionRegistry pluginAppRegistry, 
		TagSourceRegistry tagSourceRegistry, 
		ConnectionProvider connectionProvider,
		PluginSchedulerRegistry pluginSchedulerRegistry,
		JiraTagSource tagSource,
		SyncScheduler syncScheduler,
		JiraTagCombinationsScheduler tagCombinationsScheduler,
		JiraSyncReportDatabase jiraSyncReportDatabase,
		StartingTagsValidator startingTagsVerifier,
		JiraStartingTagsValidator jiraStartingTagsValidator)
	{
		pluginAppRegistry.Register(Id, connectionProvider);
		tagSourceRegistry.Register(Id, tagSource);
		jiraSyncReportDatabase.Configure();
		// Both schedulers are registered in one call under the same Id that SettingsService later
		// passes to UnscheduleAsync.
		pluginSchedulerRegistry.Register(Id, syncScheduler, tagCombinationsScheduler);
		
		startingTagsVerifier.Register(Id, jiraStartingTagsValidator);
	}
}
