using System.Web;
using CyveTor.Server.Plugins.Harvest.Authentication;
using CyveTor.Server.Plugins.Harvest.Reporting;
using CyveTor.Server.Plugins.Harvest.Settings;
using CyveTor.Server.Plugins.Harvest.Sync;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.Harvest;

/// <summary>
/// The routes that the links of the connection provider and the settings service name.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/harvest")]
public class HarvestController : ControllerBase
{
    private readonly TranslationCache _translationCache;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly SyncService _syncService;
    private readonly SyncReportService _syncReportService;

    public HarvestController(IPluginServiceProvider pluginServiceProvider, TranslationCache translationCache, IMultitenancySettings multitenancySettings)
    {
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
        var serviceProvider = pluginServiceProvider.GetServiceProvider(HarvestPlugin.Id) ??
                              throw new InvalidOperationException($"Service provider for plugin '{HarvestPlugin.Id}' not found");
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
        _authenticationSessionService = serviceProvider.GetRequiredService<AuthenticationSessionService>();
        _syncService = serviceProvider.GetRequiredService<SyncService>();
        _syncReportService = serviceProvider.GetRequiredService<SyncReportService>();
    }

    /// <summary>
    /// Harvest's sign-in comes back here with the code, the state and the account's scope. An admin
    /// session stores the admin user and goes on to the settings form, a user's session links the
    /// user, a test session only reports success.
    /// </summary>
    [HttpGet]
    [Route("callback")]
    public async Task<IActionResult> GetAuthCallback(string state, string code, string scope, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var result = await _authenticationSessionService.HandleCallbackAsync(state, code, cancellationToken).ConfigureAwait(false);
        var isAdminSession = result.Session?.IsAdminSession == true;
        string Error(string message) => _connectionUrls.Message(HttpUtility.UrlEncode(translation.Mapper.GetValueOrDefault("harvest.connectionError") + message),
            UrlMessageType.Error, isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);

        string returnUrl;
        if (result.Error != null || result.Tokens == null)
        {
            returnUrl = Error(result.Error ?? "Access token not set");
        }
        else if (result.Session!.IsTest)
        {
            returnUrl = _connectionUrls.Message(HttpUtility.UrlEncode(translation.Mapper["harvest.testConfigurationSuccessful"]), UrlMessageType.Success);
        }
        else if (isAdminSession)
        {
            await _settingsService.SaveAdminDataAsync(result.Tokens, scope).ConfigureAwait(false);
            returnUrl = _multitenancySettings.Enabled ? _connectionUrls.MyConnectionsForm("settings") : _connectionUrls.ConnectionsConfigurationForm("settings");
        }
        else
        {
            returnUrl = await _settingsService.TryGetAndSaveUsersDataAsync(result.Tokens).ConfigureAwait(false)
                ? ConnectionUrls.MyConnections
                : Error("Harvest user already connected");
        }

        return Redirect($"~/{returnUrl}");
    }

    [HttpGet]
    [Route("configure")]
    public Task<ConnectionForm> GetConfiguration() => _settingsService.GetConfigurationFormAsync();

    [HttpPost]
    [Route("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form) =>
        _settingsService.SaveConfigurationFormAsync(Configuration.FromForm(form));

    [HttpPost]
    [Route("editconfiguration")]
    public Task<ConnectionAction> EditConfiguration(ConfigurationForm form, CancellationToken cancellationToken) =>
        _settingsService.EditConfigurationFormAsync(Configuration.FromForm(form), cancellationToken);

    /// <summary>
    /// Checks the form's unsaved client id and secret by a sign-in that only reports back.
    /// </summary>
    [HttpPost]
    [Route("testconnection")]
    public ConnectionAction TestConnection(ConfigurationForm form) =>
        new("testconnection", _authenticationSessionService.StartSession(new AuthenticationSession(
            new Configuration(form.ClientId, form.ClientSecret, Request.GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint())), true, true)),
            ConnectionActionType.Redirect);

    [HttpGet]
    [Route("adminConnect")]
    public ConnectionAction AdminConnect() => _settingsService.GetOAuthUriAction(true);

    [HttpGet]
    [Route("getoauthuri")]
    public ConnectionAction GetOAuthUri() => _settingsService.GetOAuthUriAction(false);

    [HttpGet]
    [Route("settings")]
    public Task<object> GetSettings(CancellationToken cancellationToken) => _settingsService.GetSettingsFormAsync(cancellationToken);

    [HttpPost]
    [Route("settings")]
    public Task<ConnectionAction> PostSettings(SettingsForm form) => _settingsService.SaveSettingsFormAsync(form);

    [HttpGet]
    [Route("disconnect")]
    public Task<ConnectionAction> Disconnect() => _settingsService.DisconnectUserAsync();

    [HttpGet]
    [Route("remove")]
    public Task<ConnectionAction> RemoveAllPluginData(CancellationToken cancellationToken) =>
        _settingsService.RemovePluginConfigurationAndAllDataAsync(cancellationToken);

    [HttpGet]
    [Route("sync")]
    public async Task<ConnectionAction> Sync(CancellationToken cancellationToken)
    {
        await _syncService.SyncActivitiesToHarvest(cancellationToken).ConfigureAwait(false);
        return new ConnectionAction("sync");
    }

    [HttpGet]
    [Route("reports")]
    public Task<SyncReportsModel> GetSyncReports(CancellationToken cancellationToken) => _syncReportService.GetSyncReportsAsync(cancellationToken);

    [HttpGet]
    [Route("reportItems")]
    public Task<SyncReportItemsModel> GetSyncReportItems(int id, CancellationToken cancellationToken) =>
        _syncReportService.GetSyncReportItemsAsync(id, cancellationToken);
}
