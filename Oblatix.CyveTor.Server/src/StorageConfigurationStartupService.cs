using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Adds the database services of the configured provider to the container, once the storage
/// plugins are loaded (PluginStartupService).
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    /// <summary>
    /// The provider used when the setting "database.provider" is unset.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "SQLite";

    private readonly IContainer _container;
    private readonly GlobalAppSettings _appSettings;

    public StorageConfigurationStartupService(IContainer container, GlobalAppSettings appSettings)
    {
        _container = container;
        _appSettings = appSettings;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var builder = new ContainerBuilder();
        StorageConfigurationService.Configure(builder, _appSettings.GetSnapshot().GetDynamicSettings(), DefaultProviderName);
        builder.UpdateContainer(_container);
        return Task.FromResult(StartupServiceStartResult.Initialized);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
