/*
 * Exposes the plugin's HTTP endpoints under ui-api/zoom and forwards each one to a plugin service.
 * SettingsService handles configuration, connect, disconnect and removal, and the two
 * authentication session services handle the OAuth test and callback. Services come from the
 * plugin's own service provider rather than constructor injection, so they are the singletons
 * registered by the plugin's configurator. Every endpoint requires an authenticated user except
 * the deauthorize hook.
 */
using CyveTor.Server.Plugins.Zoom.Authentication;
using CyveTor.Server.Plugins.Zoom.Settings;
using CyveTor.Server.Zoom;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Zoom;

[ApiController]
[Authorize]
[Route("ui-api/zoom")]
public class ZoomController : ControllerBase
{
#nullable disable
	private readonly IUserAccessor _userAccessor;

	private readonly AuthenticationSessionService _authenticationSessionService;

	private readonly SettingsService _settingsService;

	private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
	private readonly ConnectionUrls _connectionUrls;
#nullable restore
	public ZoomController(IUserAccessor userAccessor, IPluginServiceProvider pluginServiceProvider)
	{
		// Construction fails with InvalidOperationException when the host has no service provider
		// for this plugin id; a missing service throws from GetRequiredService.
		IServiceProvider serviceProvider = pluginServiceProvider.GetServiceProvider(ZoomPlugin.Id) ?? throw new InvalidOperationException("Service provider for plugin '" + ZoomPlugin.Id + "' not found");
		_userAccessor = userAccessor;
		_authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
		_serverAuthenticationSessionService = serviceProvider.GetRequiredService<ServerAuthenticationSessionService>();
		_settingsService = serviceProvider.GetRequiredService<SettingsService>();
		_connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
	}

	[HttpGet("callback")]
	public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
	{
		// state and code are bound from the query string. The service returns an app-relative
		// path, and the "~/" prefix makes Redirect resolve it against the application root.
		string redirectPath = await _serverAuthenticationSessionService.HandleCallbackAsync(state, code, _userAccessor.User, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		return Redirect("~/" + redirectPath);
	}

	[HttpGet("configure")]
	public async Task<ConnectionForm> GetConfiguration()
	{
		return await _settingsService.GetConfigurationFormAsync();
	}

	[HttpPost("configure")]
	public async Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
	{
		return await _settingsService.SaveConfigurationFormAsync(Configuration.FromForm(form));
	}

	[HttpGet("getoauthuri")]
	public ConnectionAction GetOAuthUri()
	{
		return _settingsService.GetOAuthUriAction();
	}

	/// <summary>
	/// Anonymous, so it can be reached without a user session; the raw body and the two header
	/// values are passed to Deauthorize unchanged.
	/// </summary>
	[AllowAnonymous]
	[HttpPost("deauthorize")]
	public async Task<IActionResult> Deauthorize(CancellationToken cancellationToken)
	{
		using StreamReader reader = new StreamReader(base.HttpContext.Request.Body);
		IActionResult status;
		// A missing header converts to a null string. A false result from the service becomes 404,
		// and true becomes 200.
		if (!(await _settingsService.Deauthorize(stringContent: await reader.ReadToEndAsync(cancellationToken), signature: (string)base.Request.Headers["x-zm-signature"], timestamp: (string)base.Request.Headers["x-zm-request-timestamp"], cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
		{
			status = NotFound();
		}
		else
		{
			status = Ok();
		}
		return status;
	}

	[HttpPost("editconfiguration")]
	public async Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
	{
		return await _settingsService.EditConfigurationFormAsync(Configuration.FromForm(form), cancellationToken);
	}

	[HttpPost("testconnection")]
	public ConnectionAction TestConnection(ConfigurationForm form)
	{
		// Builds an absolute callback URL for the redirect endpoint from the current request.
		string baseUri = base.Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint());
		// Uses the submitted credentials directly rather than stored settings, and flags the
		// session as a test; the client opens the returned string as a URL.
		string redirectUri = _authenticationSessionService.StartSession(new AuthenticationSession(new Configuration(form.ClientId, form.ClientSecret, baseUri), TestConnection: true));
		return new ConnectionAction("testconnection", redirectUri, ConnectionActionType.OpenUrl);
	}

	[HttpGet("remove")]
	public async Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
	{
		return await _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
	}

	[HttpGet("disconnect")]
	public async Task<ConnectionAction> DeleteData()
	{
		return await _settingsService.DisconnectUserAsync();
	}

	[HttpGet("connect")]
	public IActionResult Connect()
	{
		// Redirects the browser straight to the OAuth URI, unlike getoauthuri, which returns it
		// inside an action.
		return Redirect(_settingsService.GetOAuthUri());
	}
}
