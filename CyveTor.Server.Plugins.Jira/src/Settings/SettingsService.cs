/*
 * Manages the plugin's configuration lifecycle for the UI: showing and saving the client
 * credential form, editing it, building OAuth URIs, showing and saving the mapping settings,
 * disconnecting, and wiping all data. Stored state sits behind ConnectionProvider, DataAccessApi
 * talks to Jira and stores tokens, and PluginSchedulerRegistry unschedules jobs tied to each
 * mapping and to the plugin as a whole. Save and edit validate the credentials first and write the
 * configuration only when an account comes back. Settings reads and writes depend on the
 * connection being Active.
 */
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.DataAccess;
using CyveTor.Server.Plugins.Jira.DataAccess.Entities;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Http.Exceptions;

namespace CyveTor.Server.Plugins.Jira.Settings;

public class SettingsService
{
	private readonly ConnectionProvider _connectionProvider;
	private readonly DataAccessApi _dataAccessApi;
	private readonly PluginSchedulerRegistry _pluginSchedulerRegistry;
	private readonly TranslationCache _translationCache;
	private readonly ConnectionUrls _connectionUrls;
	private readonly AuthenticationService _authenticationService;

	public SettingsService(
		ConnectionProvider connectionProvider,
		DataAccessApi dataAccessApi,
		PluginSchedulerRegistry pluginSchedulerRegistry,
		TranslationCache translationCache,
		ConnectionUrls connectionUrls,
		AuthenticationService authenticationService)
	{
		_connectionProvider = connectionProvider;
		_dataAccessApi = dataAccessApi;
		_pluginSchedulerRegistry = pluginSchedulerRegistry;
		_translationCache = translationCache;
		_connectionUrls = connectionUrls;
		_authenticationService = authenticationService;
	}

	public async Task<ConnectionForm> GetConfigurationFormAsync()
	{
		var isPluginConfigured = await _connectionProvider.SettingsExistAsync();

		var formContent = new ConfigurationForm
		{
			Encrypted = isPluginConfigured == true
		};

		return new ConnectionForm
		{
			Title = "Updated jira plugin form title",
			Help = "Updated jira plugin form help",
			Content = formContent
		};
	}

	public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration, CancellationToken token)
	{
		// Validation fetches and stores a token as a side effect, before the configuration itself
		// is written.
		var account = await ValidateJiraConfigurationAsync(configuration, token);

		if (account == null)
			return ConnectionAction.Error("Invalid Jira client ID or client secret");

		// The redirect URI is always replaced with the service's own RedirectUri, whatever the
		// incoming configuration held.
		var newConfiguration = new Configuration(configuration.ClientId, configuration.ClientSecret, _connectionUrls.RedirectUri);
		await _connectionProvider.UpdateConfigurationAsync(newConfiguration);
		
		// Assigns one tag derived from the account, e.g. FullName "Team Lead" gives "Team Lead
		// Jira Worklogs".
		AssignTagsToPlugin(account);

		return ConnectionAction.Success($"Connected to {account.FullName}, type in 'jira' into the search to find assigned tags");
	}

	public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration, CancellationToken token)
	{
		var account = await ValidateJiraConfigurationAsync(configuration, token);

		if (account == null)
			return ConnectionAction.Error("Invalid Jira server URL, username or API token");

		// The old configuration is read before the update so the client ID comparison below still
		// sees the previous value.
		var oldConfiguration = await _connectionProvider.GetConfigurationAsync();
		
		var newConfiguration = new Configuration(configuration.ClientId, configuration.ClientSecret, _connectionUrls.RedirectUri);
		
		await _connectionProvider.UpdateConfigurationAsync(newConfiguration);
		
		var translation = await _translationCache.GetTranslationAsync(false, token);

		// A changed client ID means a different Jira app. All data is removed, and because the
		// removal resets the connection, the new configuration is written again and the tag
		// reassigned afterwards.
		if (oldConfiguration.ClientId != configuration.ClientId)
		{
			await RemovePluginConfigurationAndAllDataAsync(token);
			await _connectionProvider.UpdateConfigurationAsync(newConfiguration);
			AssignTagsToPlugin(account);
			return ConnectionAction.Success(
				$"Connected to {account.FullName}, type in 'jira' into the search to find assigned tags",
				null,
				translation.Mapper.GetValueOrDefault("jira.suggestReconect"));
		}

		return ConnectionAction.Success($"Settings successfully edited, connection with user {account.FullName} is still active");
	}

	public async Task<ConnectionAction?> RemovePluginConfigurationAndAllDataAsync(CancellationToken token)
	{
		// Captured before the reset so the final message reflects whether credentials existed at
		// the start.
		var configuration = await _connectionProvider.GetConfigurationAsync();
		
		var settings = await _connectionProvider!.GetSettingsFormContentAsync();
		if (settings.Mappings.Length > 0)
		{
			foreach (var mapping in settings.Mappings)
			{
				// A mapping can carry a tag code and a Jira description; each non-empty one
				// identifies its own scheduled job through a derived plugin id.
				if(!string.IsNullOrEmpty(mapping.TagCode))
					await _pluginSchedulerRegistry.UnscheduleAsync(TagCodeExtensions.GetPluginId(mapping.TagCode));

				if (!string.IsNullOrEmpty(mapping.JiraDescription))
				{
					var lookupTable = new LookupTable(mapping.JiraDescription);
					await _pluginSchedulerRegistry.UnscheduleAsync(lookupTable.GetPluginId());
				}
			}
		}
		
		// Mapping jobs are unscheduled first. After that the connection is reset, keeping the
		// service's redirect URI, user data is deleted, and the plugin-wide job is unscheduled
		// last.
		await _connectionProvider.ResetAsync(_connectionUrls.RedirectUri);
		await _dataAccessApi.DeleteAllUserData(token);
		
		await _pluginSchedulerRegistry.UnscheduleAsync(JiraPlugin.Id);

		// Requires a configuration with both ClientId and ClientSecret non-null; anything else
		// reports the plugin as not configured.
		if(configuration is { ClientId: not null, ClientSecret: not null })
			return ConnectionAction.Success("Successfully removed your jira configuration and all user data(including tags)");
		return ConnectionAction.Success("Jira plugin is not configured");
	}

	public async Task<object> GetSettingsFormAsync(CancellationToken token)
	{
		var jiraConfiguration = await _connectionProvider.GetConfigurationAsync();
		// The translation task starts here but is only awaited in the Active branch, so the error
		// branches return without waiting for it.
		var translation = _translationCache.GetTranslationAsync(false, token);

		// Active shows the mapping form, NotConnected asks the user to connect, and any other
		// state is treated as the old server URL API setup.
		if (jiraConfiguration.State == ConnectionState.Active)
		{
			return new ConnectionForm
			{
				Help = (await translation)["jira.settingsFormHelp"],
				Content = await _connectionProvider.GetSettingsFormContentAsync()
			};
		}
		else if (jiraConfiguration.State == ConnectionState.NotConnected)
		{
			return ConnectionAction.Error("Please connect to your Jira server first.\r\n\r\nNo settings available.");
		}
		else
		{
			return ConnectionAction.Error(
				"You are using old Jira server URL API.\r\n\r\nPlease go to MT web interface and configure Jira plugin by clicking 'Remove all plugin data'. " +
				"After that you can connect to your Jira account and have access to this page.");
		}
	}

	public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm settings)
	{
		var jiraConfiguration = await _connectionProvider.GetConfigurationAsync();
		// Unlike GetSettingsFormAsync, a non-Active connection throws UserFriendlyException
		// instead of returning an error action.
		if (jiraConfiguration.State == ConnectionState.Active)
		{
			await _connectionProvider.SaveSettingsFormContentAsync(settings);
			return ConnectionAction.Success("Settings saved");
		}

		throw new UserFriendlyException("Please connect to your Jira server first.\r\n\r\nNo settings saved.");
	}

	public string GetOAuthUri(bool forBackendConnection = false)
	{
		// The callback is serialized as an object holding the "exchange" endpoint URL and a nested
		// state carrying forBackendConnection, and AuthenticationService builds the URI from that
		// string.
		var state = new
		{
			forBackendConnection
		};

		var callback = new
		{
			url = _connectionUrls.RedirectUriEndpoint("exchange"),
			state
		}.ToJson();

		return _authenticationService.GetOAuthUri(callback);
	}

	public ConnectionAction GetOAuthUriAction(bool forBackendConnection = false)
	{
		var uri = GetOAuthUri(forBackendConnection);

		return new ConnectionAction(
			ConnectionAction.OpenActionName,
			uri,
			ConnectionActionType.NewWindow);
	}

	public async Task<ConnectionAction> DisconnectUserAsync()
	{
		var configuration = await _connectionProvider.GetConfigurationAsync();
		
		// Not being connected counts as success, and nothing is cleared or unscheduled.
		if (configuration.State != ConnectionState.Active)
			return ConnectionAction.Success("You're not connected to your Jira account.");
		
		// Only tokens are cleared; the client configuration stays, so the user can connect again
		// without re-entering it.
		await _connectionProvider.ClearTokens();

		var settings = await _connectionProvider!.GetSettingsFormContentAsync();
		if (settings.Mappings.Length > 0)
		{
			foreach (var mapping in settings.Mappings)
			{
				// Each mapping's tag-code job, and its lookup-table job when a description is
				// present, is unscheduled, the same way as in
				// RemovePluginConfigurationAndAllDataAsync.
				await _pluginSchedulerRegistry.UnscheduleAsync(TagCodeExtensions.GetPluginId(mapping.TagCode));

				if (!string.IsNullOrEmpty(mapping.JiraDescription))
				{
					var lookupTable = new LookupTable(mapping.JiraDescription);
					await _pluginSchedulerRegistry.UnscheduleAsync(lookupTable.GetPluginId());
				}
			}
		}
		
		return ConnectionAction.Success("Disconnected from your jira account, enter your client ID, client secret and press connect to connect to your jira account");
		
	}

	/// <summary>
	/// Builds the single tag name from the account and hands it to ConnectionProvider.
	/// </summary>
	private void AssignTagsToPlugin(Account account)
	{
		var tagNames = new List<string>
		{
			account.FullName + " Jira Worklogs"
		};

		_connectionProvider.AssignTagsToPlugin(tagNames);
	}
	
	private async Task<Account?> ValidateJiraConfigurationAsync(Configuration configuration, CancellationToken token)
	{
		try
		{
			// Every failure in fetching the token, saving it or reading the account is caught and
			// becomes null, which callers report as invalid credentials.
			var code = await _dataAccessApi.GetTokenAsync(configuration.ClientId, configuration.ClientSecret!, configuration.RedirectUri!);
			await _dataAccessApi.SaveTokenAsync(code, token);
			return await _dataAccessApi.GetUserAccountInfoAsync(null, token);
		}
		catch (Exception)
		{
			return null;
		}
	}
}
