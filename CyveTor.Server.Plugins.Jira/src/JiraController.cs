/*
 * Exposes the Jira plugin's UI endpoints under ui-api/jira to authorized users, turning each
 * request into a call on a plugin-scoped service and returning a form, a ConnectionAction or a
 * redirect. The Jira services are resolved once, in the constructor, from the provider registered
 * under JiraPlugin.Id, while TranslationCache comes from the host container. Configuration,
 * connection and settings endpoints go to SettingsService, the OAuth callback to
 * ServerAuthenticationSessionService, manual sync to SyncService, mail reports to
 * JiraReportMailSender and report listings to SyncReportService. Sync and sendMail finish their
 * work first and only then look up a translated completion message.
 */
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using CyveTor.Server.Plugins.Jira.Reporting;
using CyveTor.Server.Plugins.Jira.Settings;
using CyveTor.Server.Plugins.Jira.Sync;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CyveTor.Server.Plugins.Jira.Sync.Update;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Jira;

[Authorize]
[ApiController]
[Route("ui-api/jira")]
public class JiraController : ControllerBase
{
	/// <summary>
	/// GetService yields null for a type that is not registered, so each of these types must stay
	/// registered in JiraPluginServiceConfigurator.
	/// </summary>
	private readonly SettingsService _settingsService;
	private readonly SyncService _syncService;
	private readonly ConnectionUrls _connectionUrls;
	private readonly AuthenticationSessionService _authenticationSessionService;
	private readonly TranslationCache _translationCache;
	private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
	private readonly JiraReportMailSender _reportMailSender;
	private readonly SyncReportService _syncReportService;

	public JiraController(
		IPluginServiceProvider pluginServiceProvider,
		TranslationCache translationCache)
	{
		_translationCache = translationCache;
		// If the host holds no provider under JiraPlugin.Id, construction throws and the request
		// fails before any endpoint runs.
		var jiraServices = pluginServiceProvider.GetServiceProvider(JiraPlugin.Id)
			?? throw new InvalidOperationException($"Service provider for plugin '{JiraPlugin.Id}' not found");
		_settingsService = jiraServices.GetService<SettingsService>();
		_connectionUrls = jiraServices.GetService<ConnectionUrls>();
		_authenticationSessionService = jiraServices.GetService<AuthenticationSessionService>();
		_syncService = jiraServices.GetService<SyncService>();
		_serverAuthenticationSessionService = jiraServices.GetService<ServerAuthenticationSessionService>();
		_reportMailSender = jiraServices.GetService<JiraReportMailSender>();
		_syncReportService = jiraServices.GetService<SyncReportService>();
	}

	[HttpGet("callback")]
	public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
	{
		// The service finishes the OAuth exchange from state and code and returns a path.
		// Prefixing "~/" makes it app-relative, so a returned "settings" redirects to the
		// application's own "~/settings".
		var redirect = await _serverAuthenticationSessionService.HandleCallbackAsync(state, code, cancellationToken).ConfigureAwait(false);
		return Redirect("~/" + redirect);
	}

	[HttpGet("configure")]
	public Task<ConnectionForm> GetConfiguration()
	{
		return _settingsService.GetConfigurationFormAsync();
	}

	[HttpPost("configure")]
	public Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
	{
		// This passes default as the token, so a client disconnect cannot cancel the save, unlike
		// EditConfiguration below.
		var configurationForm = Configuration.FromForm(form);
		return _settingsService.SaveConfigurationFormAsync(configurationForm, default);
	}
	
	[HttpPost("testconnection")]
	public ConnectionAction TestConnection(ConfigurationForm form)
	{
		// Builds a temporary Configuration from the submitted client ID and secret, with an
		// absolute redirect URI taken from the current request. The value StartSession returns
		// becomes the action's payload, which the client opens in a new window.
		var session = _authenticationSessionService.StartSession(new AuthenticationSession(new Configuration(form.ClientId, form.ClientSecret, Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())), true, true));
		return new ConnectionAction(
			"testconnection",
			session,
			ConnectionActionType.NewWindow);
	}

	[HttpGet("connect")]
	public IActionResult Connect()
	{
		// This redirects the browser directly, while AdminConnect and GetOAuthUri return the same
		// kind of URI wrapped in an action for the client to open.
		return Redirect(_settingsService.GetOAuthUri(false));
	}

	[HttpGet("adminConnect")]
	public ConnectionAction AdminConnect()
	{
		// Passing true puts forBackendConnection = true into the OAuth state that SettingsService
		// builds.
		return _settingsService.GetOAuthUriAction(true);
	}

	[HttpGet("getoauthuri")]
	public ConnectionAction GetOAuthUri()
	{
		return _settingsService.GetOAuthUriAction(false);
	}

	[HttpGet("remove")]
	public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
	{
		// Unschedules mapping jobs, resets the connection and deletes all user data; the message
		// differs depending on whether credentials existed.
		return _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
	}

	[HttpGet("settings")]
	public Task<object> GetSettings(CancellationToken cancellationToken)
	{
		// Returns object because the result is either a ConnectionForm or an error
		// ConnectionAction, depending on connection state.
		return _settingsService.GetSettingsFormAsync(cancellationToken);
	}

	[HttpPost("settings")]
	public Task<ConnectionAction> PostSettings(SettingsForm settings)
	{
		return _settingsService.SaveSettingsFormAsync(settings);
	}

	[HttpGet("sync")]
	public async Task<ConnectionAction> Sync(CancellationToken cancellationToken)
	{
		// The whole sync runs inside the request, so any exception from it reaches the caller and
		// no message is returned. GetValueOrDefault gives null if the key is missing from the
		// translation.
		await _syncService.SyncActivitiesToJira(cancellationToken);
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
		return new ConnectionAction(
			null,
			null,
			null,
			null,
			translation.Mapper.GetValueOrDefault("jira.syncingCompleted")
		);
	}
	
	[HttpGet("sendMail")]
	public async Task<ConnectionAction> SendMail(CancellationToken cancellationToken)
	{
		// The mail is sent before the translation is read, so the "jira.emailSent" message is only
		// returned once sending has finished.
		await _reportMailSender.SendMailAsync(cancellationToken);
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
		return new ConnectionAction(
			null,
			null,
			null,
			null,
			translation.Mapper.GetValueOrDefault("jira.emailSent")
		);
	}

	[HttpGet("disconnect")]
	public Task<ConnectionAction> DeleteData()
	{
		// Clears tokens and unschedules mapping jobs but keeps the stored client configuration.
		return _settingsService.DisconnectUserAsync();
	}
	
	[HttpGet("reports")]
	public async Task<SyncReportsModel> GetSyncReports(CancellationToken cancellationToken)
	{
		return await _syncReportService.GetSyncReportsAsync(cancellationToken);
	}
	
	[HttpGet("reportItems")]
	public async Task<SyncReportItemsModel> GetSyncReportsItems(int id, CancellationToken cancellationToken)
	{
		// id selects which sync report's items are returned.
		return await _syncReportService.GetSyncReportItemsAsync(id, cancellationToken);
	}
	
	[HttpPost("editconfiguration")]
	public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
	{
		// Unlike PostConfiguration, this passes the request token, and changing the client ID here
		// wipes all plugin data before saving.
		var configurationForm = Configuration.FromForm(form);
		return _settingsService.EditConfigurationFormAsync(configurationForm, cancellationToken);
	}
}
