/*
 * Exposes the plugin's HTTP endpoints under ui-api/office365calendar to authorized users, and
 * mostly forwards each request to the plugin's settings or authentication services. The
 * constructor takes those services from the plugin's own service provider, looked up by
 * Office365CalendarPlugin.Id, rather than from the host container. The OAuth callback passes the
 * provider's response to the server session service and redirects to the path it returns. The
 * test-connection endpoint starts a separate sign-in session from the form values before anything
 * is saved.
 */
using System.Text.Json.Nodes;
using System.Web;
using CyveTor.Office365Calendar;
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Office365Calendar;

[ApiController]
[Authorize]
[Route("ui-api/" + Urls.PluginRoot)]
public class Office365CalendarController : ControllerBase
{
    private readonly IUserAccessor _userAccessor;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly SettingsService _settingsService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly ConnectionUrls _connectionUrls;

    public Office365CalendarController(IUserAccessor userAccessor, IPluginServiceProvider pluginServiceProvider)
    {
        // Construction fails with InvalidOperationException when no provider exists for the plugin
        // Id, so no endpoint can run without its services.
        var serviceProvider = pluginServiceProvider.GetServiceProvider(Office365CalendarPlugin.Id)
                              ?? throw new InvalidOperationException("Service provider for plugin 'CyveTor.Server.Office365Calendar' not found");
        _userAccessor = userAccessor;
        _authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
        _serverAuthenticationSessionService = serviceProvider.GetRequiredService<ServerAuthenticationSessionService>();
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
    }

    [HttpGet("callback")]
    public async Task<IActionResult> GetAuthCallback(
        string state, string? code, string? error, string? error_description, CancellationToken cancellationToken)
    {
        // A missing code is passed as an empty string, so the session service receives a non-null
        // code even when the provider sent back only error and error_description.
        var result = await _serverAuthenticationSessionService.HandleCallbackAsync(
            state, code ?? string.Empty, _userAccessor.User, error, error_description, cancellationToken).ConfigureAwait(false);

        // The returned value is used as an app-relative path, and the "~/" prefix makes Redirect
        // resolve it against the application root.
        return Redirect("~/" + result);
    }

    [HttpGet("configure")]
    public Task<ConnectionForm> GetConfiguration()
    {
        return _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // FromForm leaves RedirectUri null, so the saved configuration carries only the client id
        // and secret.
        return _settingsService.SaveConfigurationFormAsync(Settings.Configuration.FromForm(form));
    }

    [HttpPost("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
    {
        return _settingsService.EditConfigurationFormAsync(Settings.Configuration.FromForm(form), cancellationToken);
    }

    [HttpGet("settings")]
    public Task<Object> GetSettings()
    {
        return _settingsService.GetSettingsFormAsync();
    }

    [HttpPost("settings")]
    public async Task<ConnectionAction> PostSettings(SettingsForm settings)
    {
        return await _settingsService.SaveSettingsFormAsync(settings).ConfigureAwait(false);
    }

    [HttpGet("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        return _settingsService.GetOAuthUriAction();
    }

    [HttpPost("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form)
    {
        // The redirect URI is made absolute from the current request, so the provider returns the
        // user to the host the admin is using.
        var webRedirectUri = Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint());
        // The session uses the unsaved form values, and the returned sign-in URL is opened in a
        // new window so the admin can check the credentials before saving them.
        var url = _authenticationSessionService.StartSession(new AuthenticationSession(
            new Settings.Configuration(form.ClientId, form.ClientSecret, webRedirectUri), true, null));
        return new ConnectionAction("testconnection", url, ConnectionActionType.OpenUrlInNewWindow);
    }

    [HttpGet("remove")]
    public async Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
    {
        // Unlike the disconnect endpoint below, which only calls DisconnectUserAsync, this removes
        // the stored configuration together with all plugin data.
        return await _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken).ConfigureAwait(false);
    }

    [HttpGet("disconnect")]
    public async Task<ConnectionAction> DeleteData()
    {
        return await _settingsService.DisconnectUserAsync().ConfigureAwait(false);
    }
}
