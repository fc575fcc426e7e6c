using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The day folders of a device, "{userId}/{storageId}/{yyyy-MM-dd}".
/// </summary>
public class ScreenshotCaptureDirectoryService
{
    private readonly IScreenshotStorageProvider _storageProvider;

    public ScreenshotCaptureDirectoryService(IScreenshotStorageProvider storageProvider)
    {
        _storageProvider = storageProvider;
    }

    /// <summary>
    /// The device's day folders, oldest first; folders whose name is no date are left out.
    /// </summary>
    public async Task<CaptureDirectory[]> GetFoldersAsync(DeviceCaptureDirectory device, CancellationToken cancellationToken = default)
    {
        var folders = await _storageProvider.GetDirectoriesAsync(device.Path, cancellationToken).ConfigureAwait(false);
        return folders
            .Select(name => CaptureFileHelper.TryParseDateFolder(name, out var date) ? new CaptureDirectory(device, date, device.Path + "/" + name) : null)
            .OfType<CaptureDirectory>()
            .OrderBy(d => d.Date)
            .ToArray();
    }

    /// <summary>
    /// Each day folder that holds captures with a sequence, with the lowest and the highest
    /// sequence in it; folders without such captures are left out.
    /// </summary>
    public async Task<(CaptureDirectory captureDirectory, long start, long to)[]> GetFoldersWithRangesAsync(DeviceCaptureDirectory device, CancellationToken cancellationToken = default)
    {
        var result = new List<(CaptureDirectory, long, long)>();
        foreach (var folder in await GetFoldersAsync(device, cancellationToken).ConfigureAwait(false))
        {
            var sequences = (await GetScreenshotsAsync(folder, cancellationToken).ConfigureAwait(false))
                .Where(f => f.Key.Sequence.HasValue)
                .Select(f => f.Key.Sequence!.Value)
                .ToArray();
            if (sequences.Length > 0)
                result.Add((folder, sequences.Min(), sequences.Max()));
        }

        return result.ToArray();
    }

    /// <summary>
    /// The captures of a day folder by time (thumbnails and files of another name are left out).
    /// A device folder whose user folder is no number holds no readable captures.
    /// </summary>
    public async Task<CaptureFile[]> GetScreenshotsAsync(CaptureDirectory captureDirectory, CancellationToken cancellationToken = default)
    {
        if (captureDirectory.Device.UserId is not { } userId)
            return Array.Empty<CaptureFile>();

        var files = await _storageProvider.GetFilesAsync(captureDirectory.Path, cancellationToken).ConfigureAwait(false);
        return files
            .Select(name => CaptureFileHelper.TryParseKey(userId, captureDirectory.Device.StorageId, name))
            .OfType<ScreenshotKey>()
            .Select(key => new CaptureFile(key))
            // A file stored under another day's folder would not be found by its name.
            .Where(f => f.DirectoryPath == captureDirectory.Path)
            .OrderBy(f => f.Key.Time)
            .ToArray();
    }
}
