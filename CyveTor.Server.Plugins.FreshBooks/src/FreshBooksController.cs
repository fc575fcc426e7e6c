/*
 * Exposes the FreshBooks plugin's browser-facing API under ui-api/freshbooks, and every action
 * needs an authenticated user because Authorize sits on the class. The constructor pulls the
 * plugin's own services out of the service provider registered for FreshBooksPlugin.Id, and the
 * actions are thin wrappers over them. Configuration, settings, disconnect and removal go to
 * SettingsService, sync reports go to SyncReportService, and manual sync goes to SyncService. The
 * OAuth flow has two steps: an action returns a Redirect ConnectionAction carrying an
 * authorization URL, and the callback action later takes the state and code of the response and
 * redirects the browser onward.
 */
using System.Threading;
using CyveTor.Server.Plugins.FreshBooks.Authentication;
using CyveTor.Server.Plugins.FreshBooks.Reporting;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using CyveTor.Server.Plugins.FreshBooks.Sync;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.FreshBooks;

[ApiController]
[Authorize]
[Route("ui-api/freshbooks")]
public class FreshBooksController : ControllerBase
{
    private readonly TranslationCache _translationCache;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly ServerAuthenticationSessionService _serverAuthenticationSessionService;
    private readonly SyncService _syncService;
    private readonly SyncReportService _syncReportService;

    public FreshBooksController(IPluginServiceProvider pluginServiceProvider, TranslationCache translationCache)
    {
        _translationCache = translationCache;

        // The plugin's services live in their own container, not the host's, so they cannot be
        // constructor-injected here. A missing container fails immediately instead of leaving
        // every field null.
        var serviceProvider = pluginServiceProvider.GetServiceProvider(FreshBooksPlugin.Id) ??
                              throw new InvalidOperationException($"Service provider for plugin '{FreshBooksPlugin.Id}' not found");
        // GetService returns null for an unregistered type, so a service missing from the plugin
        // configurator shows up as a NullReferenceException on first use, not here.
        _settingsService = serviceProvider.GetService<SettingsService>();
        _connectionUrls = serviceProvider.GetService<ConnectionUrls>();
        _authenticationSessionService = serviceProvider.GetService<AuthenticationSessionService>();
        _serverAuthenticationSessionService = serviceProvider.GetService<ServerAuthenticationSessionService>();
        _syncService = serviceProvider.GetService<SyncService>();
        _syncReportService = serviceProvider.GetService<SyncReportService>();
    }

    [HttpGet]
    [Route("callback")]
    public async Task<IActionResult> GetAuthCallback(string state, string code, CancellationToken cancellationToken)
    {
        var returnUrl = await _serverAuthenticationSessionService
            .HandleCallbackAsync(state, code, cancellationToken)
            .ConfigureAwait(false);

        // The "~/" prefix makes the return URL application-relative, so the redirect is resolved
        // against this app's path base.
        return Redirect($"~/{returnUrl}");
    }

    [HttpGet]
    [Route("configure")]
    public Task<ConnectionForm> GetConfiguration()
    {
        return _settingsService.GetConfigurationFormAsync();
    }

    [HttpPost]
    [Route("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form)
    {
        // No request cancellation token is passed here, so the save runs to completion even if the
        // client disconnects.
        return _settingsService.SaveConfigurationFormAsync(Configuration.FromForm(form), default);
    }

    [HttpGet]
    [Route("remove")]
    public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken)
    {
        return _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);
    }

    [HttpPost]
    [Route("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form)
    {
        // Builds the Configuration straight from the submitted form, not from stored settings. The
        // redirect URI is made absolute against the current request's scheme and host, and
        // StartSession returns the URL the browser is sent to.
        var authUrl = _authenticationSessionService.StartSession(new AuthenticationSession(
            new Configuration(form.ClientId, form.ClientSecret, Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())),
            true,
            true));

        return new ConnectionAction("testconnection", authUrl, ConnectionActionType.Redirect);
    }

    [HttpGet]
    [Route("adminConnect")]
    public ConnectionAction AdminConnect()
    {
        // adminConnect and getoauthuri share GetOAuthUriAction and differ only in the flag: true
        // here, false for getoauthuri.
        return _settingsService.GetOAuthUriAction(true);
    }

    [HttpGet]
    [Route("getoauthuri")]
    public ConnectionAction GetOAuthUri()
    {
        return _settingsService.GetOAuthUriAction(false);
    }

    [HttpGet]
    [Route("settings")]
    public Task<object> GetSettings(CancellationToken cancellationToken)
    {
        return _settingsService.GetSettingsFormAsync(cancellationToken);
    }

    [HttpPost]
    [Route("settings")]
    public Task<ConnectionAction> PostSettings(SettingsForm settings)
    {
        return _settingsService.SaveSettingsFormAsync(settings);
    }

    [HttpGet]
    [Route("disconnect")]
    public Task<ConnectionAction> DeleteData()
    {
        return _settingsService.DisconnectUserAsync();
    }

    [HttpGet]
    [Route("sync")]
    public async Task<ConnectionAction> Sync(CancellationToken cancellationToken)
    {
        // The toast text is fetched only after the sync finishes. If the sync throws, no
        // translation is loaded and the exception reaches the caller.
        await _syncService.SyncActivitiesToFreshBooks(cancellationToken);
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        return new ConnectionAction(toastMessage: translation.Mapper["freshBooks.syncingCompleted"]);
    }

    [HttpGet]
    [Route("reports")]
    public Task<SyncReportsModel> GetSyncReports(CancellationToken cancellationToken)
    {
        return _syncReportService.GetSyncReportsAsync(cancellationToken);
    }

    [HttpGet]
    [Route("reportItems")]
    public Task<SyncReportItemsModel> GetSyncReportsItems(int id, CancellationToken cancellationToken)
    {
        // id is bound from the query string, because it is a simple type on a GET action without a
        // matching route parameter.
        return _syncReportService.GetSyncReportItemsAsync(id, cancellationToken);
    }

    [HttpPost]
    [Route("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken)
    {
        return _settingsService.EditConfigurationFormAsync(Configuration.FromForm(form), cancellationToken);
    }
}
