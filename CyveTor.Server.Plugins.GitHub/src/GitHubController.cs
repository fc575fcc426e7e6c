using CyveTor.Server.Plugins.GitHub.Authentication;
using CyveTor.Server.Plugins.GitHub.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.GitHub;

/// <summary>
/// UI endpoints for the plugin, at the links its ConnectionProvider and SettingsService hand out.
/// Plugin services live in the plugin's own service provider.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/github")]
public class GitHubController : ControllerBase
{
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;

    public GitHubController(IPluginServiceProvider pluginServiceProvider)
    {
        var serviceProvider = pluginServiceProvider.GetServiceProvider(GitHubPlugin.Id)
                              ?? throw new InvalidOperationException($"Service provider for plugin '{GitHubPlugin.Id}' not found");
        _authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
        _serverAuthenticationSessionService = serviceProvider.GetRequiredService<ServerAuthenticationSessionService>();
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
    }

    /// <summary>
    /// OAuth redirect target; the session service answers the app-relative page to go on to.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
    {
        var result = await _serverAuthenticationSessionService.HandleCallbackAsync(state, code, cancellationToken).ConfigureAwait(false);
        return Redirect("~/" + result);
    }

    [HttpGet("configure")]
    public Task<ConnectionForm?> GetConfiguration() => _settingsService.GetConfigurationFormAsync();

    [HttpPost("configure")]
    public Task<ConnectionAction> PostConfiguration(Configuration configuration) =>
        _settingsService.SaveConfigurationFormAsync(configuration);

    [HttpPost("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(Configuration configuration, CancellationToken cancellationToken) =>
        _settingsService.EditConfigurationFormAsync(configuration, cancellationToken);

    /// <summary>
    /// Signs the server's GitHub account in (again).
    /// </summary>
    [HttpGet("adminConnect")]
    public ConnectionAction AdminConnect() => _settingsService.GetOAuthUriAction(isAdminSession: true);

    /// <summary>
    /// Starts a user's connect flow; the returned action carries the sign-in URL.
    /// </summary>
    [HttpGet("getoauthuri")]
    public ConnectionAction GetOAuthUri() => _settingsService.GetOAuthUriAction(isAdminSession: false);

    /// <summary>
    /// Tests the form's credentials before they are saved, with a sign-in that saves no token.
    /// </summary>
    [HttpPost("testconnection")]
    public ConnectionAction TestConnection(Configuration configuration)
    {
        var redirectUri = configuration.RedirectUri ?? Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint());
        var url = _authenticationSessionService.StartSession(
            new AuthenticationSession(configuration with { RedirectUri = redirectUri }, IsAdminSession: true, IsTest: true));
        return new ConnectionAction("testconnection", url, ConnectionActionType.RedirectNewTab);
    }

    [HttpGet("settings")]
    public Task<object> GetSettings(CancellationToken cancellationToken) => _settingsService.GetSettingsFormAsync(cancellationToken);

    [HttpPost("settings")]
    public Task<ConnectionAction> PostSettings(SettingsForm settings) => _settingsService.SaveSettingsFormAsync(settings);

    /// <summary>
    /// Removes the configuration and all plugin data; reached through GET, as disconnect is.
    /// </summary>
    [HttpGet("remove")]
    public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken) =>
        _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);

    [HttpGet("disconnect")]
    public Task<ConnectionAction> DeleteData() => _settingsService.DisconnectUserAsync();
}
