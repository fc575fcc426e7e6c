namespace Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;

/// <summary>
/// Reads what the storage holds for a device; the returned task ends once the storage has been
/// read.
/// </summary>
public interface IScreenshotDeviceCacheReader
{
    Task<ScreenshotDeviceCache> GetDeviceCacheAsync(ScreenshotStorageDeviceKey deviceKey, CancellationToken cancellationToken);
}
