using Oblatix.CyveTor.Shared.Screenshots.Storage;

namespace Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;

/// <summary>
/// Reads the device's folders from the storage on each call; nothing is kept between calls.
/// </summary>
public class ScreenshotDeviceCacheReader : IScreenshotDeviceCacheReader
{
    private readonly ScreenshotDeviceService _deviceService;
    private readonly ScreenshotCaptureDirectoryService _directoryService;

    public ScreenshotDeviceCacheReader(ScreenshotDeviceService deviceService, ScreenshotCaptureDirectoryService directoryService)
    {
        _deviceService = deviceService;
        _directoryService = directoryService;
    }

    public async Task<ScreenshotDeviceCache> GetDeviceCacheAsync(ScreenshotStorageDeviceKey deviceKey, CancellationToken cancellationToken)
    {
        var device = _deviceService.BuildDevice(deviceKey.UserId, deviceKey.StorageId);
        var folders = await _directoryService.GetFoldersWithRangesAsync(device, cancellationToken).ConfigureAwait(false);
        return new ScreenshotDeviceCache(
            deviceKey,
            folders.Select(f => new ScreenshotDeviceCacheFolder(f.captureDirectory.Date, f.start, f.to)).ToArray());
    }
}
