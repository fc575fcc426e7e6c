using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

// The folder of one device's captures, "{userId}/{storageId}", is Helpers.DeviceCaptureDirectory
// (UserId is null when the user folder's name is not a number).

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
