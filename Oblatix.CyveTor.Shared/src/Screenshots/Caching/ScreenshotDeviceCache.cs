using Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;

namespace Oblatix.CyveTor.Shared.Screenshots.Caching;

/// <summary>
/// What the storage held for a device when it was read: each day folder with captures that have
/// a sequence, with its lowest and highest sequence.
/// </summary>
public sealed record ScreenshotDeviceCache(ScreenshotStorageDeviceKey DeviceKey, ScreenshotDeviceCacheFolder[] Folders)
{
    public long? LastSequence => Folders.Length == 0 ? null : Folders.Max(f => f.To);
}

public sealed record ScreenshotDeviceCacheFolder(DateTime Date, long Start, long To);
