/*
 * Serves the Asana plugin's authorized UI API under "ui-api/asana": OAuth connect and callback,
 * connection testing, configuration, settings, disconnect and data removal. The constructor
 * resolves its four services from the service provider kept for AsanaPlugin.Id, not from the host
 * container. Nearly every endpoint forwards to SettingsService. The OAuth callback goes to
 * ServerAuthenticationSessionService, and a connection test starts a session through
 * AuthenticationSessionService.
 */
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.Asana.Authentication;
using CyveTor.Server.Plugins.Asana.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Asana;

[ApiController]
[Authorize]
[Route($"ui-api/{Urls.PluginRoot}")]
public class AsanaController : ControllerBase
{
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly SettingsService _settingsService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly ConnectionUrls _connectionUrls;

    public AsanaController(IPluginServiceProvider pluginServiceProvider)
    {
        // Construction fails with InvalidOperationException when no provider exists for the plugin
        // id, and GetRequiredService throws when a service is missing, so a misconfigured plugin
        // fails on the first request rather than returning nulls later.
        var serviceProvider = pluginServiceProvider.GetServiceProvider(AsanaPlugin.Id)
                              ?? throw new InvalidOperationException(
                                  $"Service provider for plugin '{AsanaPlugin.Id}' not found");
        _authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
        _serverAuthenticationSessionService = serviceProvider.GetRequiredService<ServerAuthenticationSessionService>();
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
    }

    [HttpGet]
    [Route("callback")]
    public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
    {
        // state and code come from the provider's redirect query string, and the handler turns
        // them into the app-relative path to return to; a result of "settings" would redirect to
        // "~/settings".
        var finalRedirectEnpoint =
            await _serverAuthenticationSessionService.HandleCallbackAsync(
                    state,
                    code,
                    cancellationToken)
                .ConfigureAwait(false);

        return Redirect($"~/{finalRedirectEnpoint}");
    }

    [HttpGet]
    [Route("connect")]
    public IActionResult Connect()
    {
        // This sends the browser straight to the authorization URI, whereas AdminConnect and
        // GetOAuthUri return it wrapped in a ConnectionAction for the client to act on.
        return Redirect(_settingsService.GetOAuthUri(false));
    }

    [HttpGet]
    [Route("adminConnect")]
    public ConnectionAction AdminConnect()
    {
        return _settingsService.GetOAuthUriAction(showAdminResponse: true);
    }

    [HttpPost]
    [Route("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form)
    {
        // The test session takes its credentials from the submitted form, not from saved
        // configuration, so values can be checked before PostConfiguration stores them. The
        // redirect URI is made absolute from the current request plus the plugin's callback
        // endpoint.
        var authenticationSession = new AuthenticationSession(
            new Configuration(
                form.ClientId,
                form.ClientSecret,
                Request.GetAbsoluteUrl(
                    _connectionUrls.RedirectUriEndpoint())),
            IsAdminSession: true,
            IsTest: true);

        var authorizationUri = _authenticationSessionService.StartSession(authenticationSession);

        // The Redirect action type tells the client to navigate to the authorization URI; nothing
        // is persisted by this endpoint.
        return new ConnectionAction(
            "testconnection",
            authorizationUri,
            ConnectionActionType.Redirect);
    }

    [HttpGet]
    [Route("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        return _settingsService.GetOAuthUriAction(showAdminResponse: false);
    }

    [HttpGet]
    [Route("configure")]
    public async Task<ConnectionForm> GetConfiguration()
    {
        return await _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost]
    [Route("configure")]
    public async Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // FromForm leaves RedirectUri null; only TestConnection builds a Configuration that
        // carries one.
        var config = Configuration.FromForm(form);

        return await _settingsService.SaveConfigurationFormAsync(config);
    }

    [HttpGet]
    [Route("remove")]
    public async Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
    {
        return await _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
    }

    [HttpGet]
    [Route("settings")]
    public async Task<object> GetSettings(CancellationToken cancellationToken)
    {
        return await _settingsService.GetSettingsFormAsync(cancellationToken);
    }

    [HttpPost]
    [Route("settings")]
    public async Task<ConnectionAction> PostSettings(SettingsForm settings)
    {
        return await _settingsService.SaveSettingsFormAsync(settings);
    }

    [HttpGet]
    [Route("disconnect")]
    public async Task<ConnectionAction> DeleteData()
    {
        return await _settingsService.DisconnectUserAsync();
    }

    [HttpPost]
    [Route("editconfiguration")]
    public async Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
    {
        // Unlike PostConfiguration, editing passes the request's cancellation token through to the
        // service.
        var config = Configuration.FromForm(form);

        return await _settingsService.EditConfigurationFormAsync(config, cancellationToken);
    }
}
