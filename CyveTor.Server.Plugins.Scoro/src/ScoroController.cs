using System.Web;
using CyveTor.Server.Plugins.Scoro.DataAccess;
using CyveTor.Server.Plugins.Scoro.Reporting;
using CyveTor.Server.Plugins.Scoro.Settings;
using CyveTor.Server.Plugins.Scoro.Sync;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.Scoro;

/// <summary>
/// The routes that the links of the connection provider and the settings service name.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/scoro")]
public class ScoroController : ControllerBase
{
    private readonly TranslationCache _translationCache;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly DataProvider _dataProvider;
    private readonly SyncService _syncService;
    private readonly SyncReportService _syncReportService;

    public ScoroController(IPluginServiceProvider pluginServiceProvider, TranslationCache translationCache)
    {
        _translationCache = translationCache;
        var serviceProvider = pluginServiceProvider.GetServiceProvider(ScoroPlugin.Id) ??
                              throw new InvalidOperationException($"Service provider for plugin '{ScoroPlugin.Id}' not found");
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _connectionUrls = serviceProvider.GetRequiredService<ConnectionUrls>();
        _dataProvider = serviceProvider.GetRequiredService<DataProvider>();
        _syncService = serviceProvider.GetRequiredService<SyncService>();
        _syncReportService = serviceProvider.GetRequiredService<SyncReportService>();
    }

    [HttpGet]
    [Route("configure")]
    public Task<ConnectionForm> GetConfiguration() => _settingsService.GetConfigurationFormAsync();

    [HttpPost]
    [Route("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form) => _settingsService.SaveConfigurationFormAsync(form);

    /// <summary>
    /// Reads the projects with the form's unsaved key; Scoro's refusal comes back as an error message.
    /// </summary>
    [HttpPost]
    [Route("testconnection")]
    public async Task<ConnectionAction> TestConnection(ConfigurationForm form, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        try
        {
            await _dataProvider.GetAllProjectsAsync(cancellationToken, Configuration.FromForm(form)).ConfigureAwait(false);
            return new ConnectionAction(translation.Mapper["scoro.testConfigurationSuccessful"]);
        }
        catch (HttpRequestException e)
        {
            return new ConnectionAction("Error", _connectionUrls.Message(HttpUtility.UrlEncode(e.Message), UrlMessageType.Error), ConnectionActionType.Error);
        }
    }

    [HttpGet]
    [Route("userSettings")]
    public Task<ConnectionForm> GetUserSettings(CancellationToken cancellationToken) => _settingsService.GetUserSettingsFormAsync(cancellationToken);

    [HttpPost]
    [Route("userSettings")]
    public Task<ConnectionAction> PostUserSettings(UserSettingsForm form, CancellationToken cancellationToken) =>
        _settingsService.SaveUserSettingsFormAsync(form, cancellationToken);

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
        await _syncService.SyncActivitiesToScoro(cancellationToken).ConfigureAwait(false);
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
