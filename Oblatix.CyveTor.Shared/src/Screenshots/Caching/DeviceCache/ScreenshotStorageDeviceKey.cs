namespace Oblatix.CyveTor.Shared.Screenshots.Caching.DeviceCache;

/// <summary>
/// One device of the screenshot storage: a user and the storage id of one of their devices.
/// </summary>
public sealed record ScreenshotStorageDeviceKey(int UserId, string StorageId);
