/*
 * Serves the plugin's authorized HTTP endpoints under ui-api/googlecalendar. The constructor pulls
 * the plugin's own services from the provider that IPluginServiceProvider returns for
 * GoogleCalendarPlugin.Id, so they come from the plugin's container and not from the request's.
 * Settings, configuration, removal and disconnect requests pass straight to SettingsService. The
 * OAuth callback goes to ServerAuthenticationSessionService and ends in a redirect, and a
 * connection test starts a test session on AuthenticationSessionService.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;
using CyveTor.Server.Plugins.GoogleCalendar.Authentication;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.GoogleCalendar;

[ApiController]
[Authorize]
[Route("ui-api/googlecalendar")]
public class GoogleCalendarController : ControllerBase
{
    private readonly IUserAccessor _userAccessor;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly SettingsService _settingsService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly ConnectionUrls _connectionUrls;

    public GoogleCalendarController(IUserAccessor userAccessor, IPluginServiceProvider pluginServiceProvider)
    {
        _userAccessor = userAccessor;
        // Without a provider for this plugin the constructor throws, so every request routed here
        // fails; GetRequiredService below likewise throws if a service is not registered in that
        // provider.
        var serviceProvider = pluginServiceProvider.GetServiceProvider(GoogleCalendarPlugin.Id) ??
            throw new InvalidOperationException($"Service provider for plugin '{GoogleCalendarPlugin.Id}' not found");

        _serverAuthenticationSessionService = serviceProvider.GetRequiredService<ServerAuthenticationSessionService>();
        _authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
    }

    [HttpGet("callback")]
    public async Task<IActionResult> GetAuthCallback([FromQuery] string state, [FromQuery] string code, CancellationToken cancellationToken)
    {
        // The callback's state and code, plus the current user, are handed over, and the returned
        // local path is made app-relative with a "~/" prefix, so a result of "settings" redirects
        // to ~/settings under the application base path.
        var localPath = await _serverAuthenticationSessionService.HandleCallbackAsync(state, code, _userAccessor.User, cancellationToken).ConfigureAwait(false);
        return Redirect("~/" + localPath);
    }

    [HttpGet("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        return _settingsService.GetOAuthUriAction();
    }

    [HttpGet("settings")]
    public Task<object> GetSettings()
    {
        return _settingsService.GetSettingsFormAsync();
    }

    [HttpPost("settings")]
    public Task<ConnectionAction> PostSettings(SettingsForm settings)
    {
        return _settingsService.SaveSettingsFormAsync(settings);
    }

    [HttpGet("configure")]
    public Task<ConnectionForm> GetConfiguration()
    {
        return _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // FromForm leaves RedirectUri null, so the saved configuration holds only the client id
        // and secret.
        var configuration = Configuration.FromForm(form);
        return _settingsService.SaveConfigurationFormAsync(configuration);
    }

    [HttpPost("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
    {
        var configuration = Configuration.FromForm(form);
        return _settingsService.EditConfigurationFormAsync(configuration, cancellationToken);
    }

    [HttpPost("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form)
    {
        // Unlike the save paths, the test session gets a Configuration whose redirect URI is made
        // absolute from the current request and the plugin's redirect endpoint, and it is flagged
        // as a test session.
        var disconnectUri = _authenticationSessionService.StartSession(new AuthenticationSession(
            new Configuration(form.ClientId, form.ClientSecret, Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())),
            isTestSession: true));

        // The URI returned by StartSession goes back to the client as a RunInWindow action
        // labelled testconnection.
        return new ConnectionAction("testconnection", disconnectUri, ConnectionActionType.RunInWindow);
    }

    [HttpGet("remove")]
    public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
    {
        return _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
    }

    [HttpGet("disconnect")]
    public Task<ConnectionAction> DeleteData()
    {
        return _settingsService.DisconnectUserAsync();
    }
}
