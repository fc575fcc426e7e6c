using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.ConnectWisePSA;

/// <summary>
/// The routes that the links of the connection provider and the settings service name.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/connectwise")]
public class ConnectWiseController : ControllerBase
{
    private readonly SettingsService _settingsService;
    private readonly SyncService _syncService;
    private readonly SyncReportService _syncReportService;

    public ConnectWiseController(IPluginServiceProvider pluginServiceProvider)
    {
        var serviceProvider = pluginServiceProvider.GetServiceProvider(ConnectWisePlugin.Id) ??
                              throw new InvalidOperationException($"Service provider for plugin '{ConnectWisePlugin.Id}' not found");
        _settingsService = serviceProvider.GetRequiredService<SettingsService>();
        _syncService = serviceProvider.GetRequiredService<SyncService>();
        _syncReportService = serviceProvider.GetRequiredService<SyncReportService>();
    }

    [HttpGet]
    [Route("configure")]
    public Task<ConnectionForm> GetConfiguration() => _settingsService.GetConfigurationFormAsync();

    [HttpPost]
    [Route("configure")]
    public Task<ConnectionAction> PostConfiguration(ConfigurationForm form) =>
        _settingsService.SaveConfigurationFormAsync(Configuration.FromForm(form));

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
        await _syncService.SyncActivitiesToConnectWise(cancellationToken).ConfigureAwait(false);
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
