using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.StoredRequests;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Keeps screenshots no longer than "screenshots.keepDays": at startup and then every hour the
/// day folders older than that are deleted from every device. It also starts the processing of
/// stored requests, which carries out the screenshot deletions that clients ask for.
/// </summary>
public class ScreenshotStorageStartupService : IStartupService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly GlobalAppSettings _appSettings;
    private readonly ScreenshotDeviceService _deviceService;
    private readonly ScreenshotCaptureDirectoryService _directoryService;
    private readonly IScreenshotStorageProvider _storageProvider;
    private readonly StoredRequestProcessor _storedRequestProcessor;
    private readonly ILogger<ScreenshotStorageStartupService> _logger;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public ScreenshotStorageStartupService(
        GlobalAppSettings appSettings,
        ScreenshotDeviceService deviceService,
        ScreenshotCaptureDirectoryService directoryService,
        IScreenshotStorageProvider storageProvider,
        StoredRequestProcessor storedRequestProcessor,
        ILogger<ScreenshotStorageStartupService> logger)
    {
        _appSettings = appSettings;
        _deviceService = deviceService;
        _directoryService = directoryService;
        _storageProvider = storageProvider;
        _storedRequestProcessor = storedRequestProcessor;
        _logger = logger;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _stop = new CancellationTokenSource();
        _loop = RunAsync(_stop.Token);
        _storedRequestProcessor.Start();
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _storedRequestProcessor.StopAsync(cancellationToken).ConfigureAwait(false);
        if (_stop is null || _loop is null)
            return;
        await _stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Deletes the day folders dated before today less keepDays days (keepDays 3 on the 13th
    /// deletes the 9th and before). Nothing is deleted while screenshots are disabled or keepDays
    /// is not set or not positive. Returns the number of folders deleted.
    /// </summary>
    public async Task<int> DeleteExpiredScreenshotsAsync(DateTime today, CancellationToken cancellationToken)
    {
        var settings = _appSettings.GetSnapshot().GetScreenshotsSettings();
        if (!settings.Enabled || settings.KeepDays is not > 0)
            return 0;

        var firstKeptDate = today.Date.AddDays(-settings.KeepDays.Value);
        var deleted = 0;
        foreach (var device in await _deviceService.GetDevicesAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var folder in await _directoryService.GetFoldersAsync(device, cancellationToken).ConfigureAwait(false))
            {
                if (folder.Date >= firstKeptDate)
                    continue;
                await _storageProvider.DeleteDirectoryAsync(folder.Path, cancellationToken).ConfigureAwait(false);
                deleted++;
            }
        }

        if (deleted > 0)
            _logger.LogInformation("{Count} screenshot folders older than {Date:yyyy-MM-dd} deleted ({Reason})", deleted, firstKeptDate, ScreenshotDeleteReason.Expired);
        return deleted;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(CheckInterval);
        do
        {
            try
            {
                await DeleteExpiredScreenshotsAsync(DateTime.Now, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Deleting expired screenshots failed");
            }
        }
        while (await WaitAsync(timer, cancellationToken).ConfigureAwait(false));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken cancellationToken)
    {
        try
        {
            return await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
