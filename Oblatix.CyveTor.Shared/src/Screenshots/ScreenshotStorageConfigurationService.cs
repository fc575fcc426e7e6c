using Autofac;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared.Screenshots;

/// <summary>
/// Chooses the screenshot storage at startup, after the screenshot storage plugins are loaded:
/// the IScreenshotStorageProvider registered under the name in "screenshots.storageProvider", or
/// under <see cref="DefaultProviderName"/> when the setting is empty. An unknown name fails this
/// service, and screenshot calls then fail.
/// </summary>
public class ScreenshotStorageConfigurationService : IStartupService
{
    /// <summary>
    /// The host sets it before the container is built ("LocalDisk").
    /// </summary>
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    private readonly ILifetimeScope _lifetimeScope;
    private readonly GlobalAppSettings _appSettings;
    private readonly ScreenshotStorageProviderSelector _selector;
    private readonly ILogger<ScreenshotStorageConfigurationService> _logger;

    public ScreenshotStorageConfigurationService(ILifetimeScope lifetimeScope, GlobalAppSettings appSettings, ScreenshotStorageProviderSelector selector, ILogger<ScreenshotStorageConfigurationService> logger)
    {
        _lifetimeScope = lifetimeScope;
        _appSettings = appSettings;
        _selector = selector;
        _logger = logger;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var name = _appSettings.GetSnapshot().GetScreenshotStorageProviderName() ?? DefaultProviderName;
        var provider = _lifetimeScope.ResolveOptionalKeyed<IScreenshotStorageProvider>(name)
                       ?? throw new InvalidOperationException($"Screenshot storage '{name}' is not available.");

        _selector.Select(name, provider);
        _logger.LogInformation("Screenshot storage: {Name}", name);
        return Task.FromResult(StartupServiceStartResult.Completed);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
