namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

/// <summary>
/// The folder of one device's captures, "{userId}/{storageId}". UserId is null when the user
/// folder's name is not a number.
/// </summary>
public sealed record DeviceCaptureDirectory(int? UserId, string StorageId, string Path);

/// <summary>
/// The folder of one user's devices, "{userId}".
/// </summary>
public sealed record UserCaptureDirectory(int UserId, string Path);

/// <summary>
/// The folder of one device's captures of one day, "{userId}/{storageId}/{yyyy-MM-dd}".
/// </summary>
public sealed record CaptureDirectory(DeviceCaptureDirectory Device, DateTime Date, string Path);

/// <summary>
/// A stored file found by name (a capture or a thumbnail).
/// </summary>
public sealed record StoredScreenshotFile(string Path, string FileName);
