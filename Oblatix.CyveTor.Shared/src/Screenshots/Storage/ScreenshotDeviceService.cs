using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The devices of the storage: the "{userId}/{storageId}" folders.
/// </summary>
public class ScreenshotDeviceService
{
    private readonly IScreenshotStorageProvider _storageProvider;
    private readonly ILogger<ScreenshotDeviceService> _logger;

    public ScreenshotDeviceService(IScreenshotStorageProvider storageProvider, ILogger<ScreenshotDeviceService> logger)
    {
        _storageProvider = storageProvider;
        _logger = logger;
    }

    public DeviceCaptureDirectory BuildDevice(int userId, string storageId) =>
        new(userId, storageId, CaptureFileHelper.GetDevicePath(userId, storageId));

    /// <summary>
    /// Every device of every user folder in the storage.
    /// </summary>
    public async Task<DeviceCaptureDirectory[]> GetDevicesAsync(CancellationToken cancellationToken)
    {
        var devices = new List<DeviceCaptureDirectory>();
        foreach (var userFolder in await _storageProvider.GetDirectoriesAsync(string.Empty, cancellationToken).ConfigureAwait(false))
        {
            int? userId = int.TryParse(userFolder, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            foreach (var storageId in await _storageProvider.GetDirectoriesAsync(userFolder, cancellationToken).ConfigureAwait(false))
            {
                devices.Add(new DeviceCaptureDirectory(userId, storageId, userFolder + "/" + storageId));
            }
        }

        return devices.ToArray();
    }

    public async Task<DeviceCaptureDirectory[]> GetDevicesAsync(UserCaptureDirectory[] users, CancellationToken cancellationToken)
    {
        var devices = new List<DeviceCaptureDirectory>();
        foreach (var user in users)
        {
            foreach (var storageId in await _storageProvider.GetDirectoriesAsync(user.Path, cancellationToken).ConfigureAwait(false))
            {
                devices.Add(new DeviceCaptureDirectory(user.UserId, storageId, user.Path + "/" + storageId));
            }
        }

        return devices.ToArray();
    }

    /// <summary>
    /// The bytes taken by the device's captures and thumbnails.
    /// </summary>
    public Task<long> GetDeviceSizeAsync(DeviceCaptureDirectory device, CancellationToken cancellationToken) =>
        _storageProvider.GetDirectorySizeAsync(device.Path, cancellationToken);

    public async Task DeleteDeviceAsync(DeviceCaptureDirectory device, ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
    {
        await _storageProvider.DeleteDirectoryAsync(device.Path, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Screenshots of device {Path} deleted ({Reason})", device.Path, deleteReason);
    }
}
