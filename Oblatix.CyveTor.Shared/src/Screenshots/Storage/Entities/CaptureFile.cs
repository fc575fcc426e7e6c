using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

/// <summary>
/// Where a capture and its thumbnail are stored: storage paths relative to the storage root, of
/// the form "{userId}/{storageId}/{yyyy-MM-dd}/{name}{extension}", the folder being the capture's
/// local date.
/// </summary>
public sealed class CaptureFile
{
    public CaptureFile(ScreenshotKey key)
    {
        Key = key;
        CaptureFileName = CaptureFileHelper.FormatFileName(key, thumbnail: false);
        ThumbnailFileName = CaptureFileHelper.FormatFileName(key, thumbnail: true);
        DirectoryPath = CaptureFileHelper.GetDirectoryPath(key.UserId, key.StorageId, key.Time.Date);
    }

    public ScreenshotKey Key { get; }

    /// <summary>The file name without the extension.</summary>
    public string CaptureFileName { get; }

    /// <summary>The thumbnail's file name without the extension.</summary>
    public string ThumbnailFileName { get; }

    /// <summary>The extension with its dot, e.g. ".jpeg".</summary>
    public string FileExtension => Key.FileExtension;

    public string DirectoryPath { get; }

    public string Path => DirectoryPath + "/" + CaptureFileName + FileExtension;

    public string ThumbnailPath => DirectoryPath + "/" + ThumbnailFileName + FileExtension;

    public override string ToString() => Path;
}
