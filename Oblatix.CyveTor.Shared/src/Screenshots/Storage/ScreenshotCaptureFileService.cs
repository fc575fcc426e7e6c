using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Screenshots.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Image;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// Stores, finds, reads and deletes capture files and makes their thumbnails.
/// </summary>
public class ScreenshotCaptureFileService
{
    private readonly IScreenshotStorageProvider _storageProvider;
    private readonly ScreenshotDeviceService _deviceService;
    private readonly ScreenshotCaptureDirectoryService _directoryService;
    private readonly IImageServiceProvider _imageServiceProvider;
    private readonly ILogger<ScreenshotCaptureFileService> _logger;

    public ScreenshotCaptureFileService(
        IScreenshotStorageProvider storageProvider,
        ScreenshotDeviceService deviceService,
        ScreenshotCaptureDirectoryService directoryService,
        IImageServiceProvider imageServiceProvider,
        ILogger<ScreenshotCaptureFileService> logger)
    {
        _storageProvider = storageProvider;
        _deviceService = deviceService;
        _directoryService = directoryService;
        _imageServiceProvider = imageServiceProvider;
        _logger = logger;
    }

    public Task SaveScreenshotAsync(Stream stream, CaptureFile file, CancellationToken cancellationToken) =>
        _storageProvider.WriteAsync(file.Path, stream, cancellationToken);

    /// <summary>
    /// The device's captures whose local time (the client's clock) is at or after from and before
    /// to.
    /// </summary>
    public async Task<CaptureFile[]> GetScreenshotsInRangeAsync(int? userId, string storageId, DateTime from, DateTime to, CaptureFileOrder order = CaptureFileOrder.AscendingByTime, CancellationToken cancellationToken = default)
    {
        if (userId is null)
            throw new ArgumentNullException(nameof(userId));
        if (to <= from)
            return Array.Empty<CaptureFile>();

        var device = _deviceService.BuildDevice(userId.Value, storageId);
        var folders = (await _directoryService.GetFoldersAsync(device, cancellationToken).ConfigureAwait(false))
            .Where(f => f.Date >= from.Date && f.Date <= to.Date);

        var files = new List<CaptureFile>();
        foreach (var folder in folders)
        {
            var inFolder = await _directoryService.GetScreenshotsAsync(folder, cancellationToken).ConfigureAwait(false);
            files.AddRange(inFolder.Where(f => f.Key.Time.DateTime >= from && f.Key.Time.DateTime < to));
        }

        return order == CaptureFileOrder.DescendingByTime
            ? files.OrderByDescending(f => f.Key.Time).ToArray()
            : files.OrderBy(f => f.Key.Time).ToArray();
    }

    /// <summary>
    /// The stored file (capture or thumbnail) of that name in the device's folder of that date, or
    /// null.
    /// </summary>
    public async Task<StoredScreenshotFile?> GetScreenshotAsync(int userId, string storageId, DateTime date, string fileName, CancellationToken cancellationToken)
    {
        if (!CaptureFileHelper.TryParseFileName(fileName, out _, out _, out _, out _, out _, out _, out _))
            return null;

        var path = CaptureFileHelper.GetDirectoryPath(userId, storageId, date) + "/" + fileName;
        return await _storageProvider.FileExistsAsync(path, cancellationToken).ConfigureAwait(false)
            ? new StoredScreenshotFile(path, fileName)
            : null;
    }

    public Task<Stream> OpenDownloadScreenshotStreamAsync(string path, CancellationToken cancellationToken) =>
        _storageProvider.OpenReadAsync(path, cancellationToken);

    public Task<bool> ThumbnailExistsAsync(CaptureFile file, CancellationToken cancellationToken) =>
        _storageProvider.FileExistsAsync(file.ThumbnailPath, cancellationToken);

    /// <summary>
    /// Makes the thumbnail when it is missing: the capture scaled down to fit
    /// <see cref="ImageSizeDefaults.ThumbnailDefaultSize"/> (never up), in the capture's format.
    /// False when the capture is missing or is no image that can be read.
    /// </summary>
    public async Task<bool> EnsureThumbnailExistsAsync(CaptureFile file, CancellationToken cancellationToken)
    {
        if (await ThumbnailExistsAsync(file, cancellationToken).ConfigureAwait(false))
            return true;
        if (!await _storageProvider.FileExistsAsync(file.Path, cancellationToken).ConfigureAwait(false))
            return false;

        byte[] image;
        await using (var source = await _storageProvider.OpenReadAsync(file.Path, cancellationToken).ConfigureAwait(false))
        using (var buffer = new MemoryStream())
        {
            await source.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            image = buffer.ToArray();
        }

        var thumbnail = _imageServiceProvider.CreateThumbnail(image, ImageSizeDefaults.ThumbnailDefaultSize.Width, ImageSizeDefaults.ThumbnailDefaultSize.Height, file.FileExtension);
        if (thumbnail is null)
        {
            _logger.LogWarning("No thumbnail could be made of {Path}", file.Path);
            return false;
        }

        using var content = new MemoryStream(thumbnail);
        await _storageProvider.WriteAsync(file.ThumbnailPath, content, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Deletes the capture and its thumbnail.
    /// </summary>
    public async Task DeleteCaptureFileAsync(CaptureFile file, ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
    {
        await _storageProvider.DeleteFileAsync(file.Path, cancellationToken).ConfigureAwait(false);
        await _storageProvider.DeleteFileAsync(file.ThumbnailPath, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Screenshot {Path} deleted ({Reason})", file.Path, deleteReason);
    }
}
