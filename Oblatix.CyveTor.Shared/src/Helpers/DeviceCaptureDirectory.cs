namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>A device's screenshot folder: the user it belongs to, the storage id of the device and the folder path.</summary>
public record DeviceCaptureDirectory(int? UserId, string StorageId, string Path);
