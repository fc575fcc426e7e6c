using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

public class ScreenshotUserService
{
    private readonly IScreenshotStorageProvider _storageProvider;
    private readonly ILogger<ScreenshotUserService> _logger;

    public ScreenshotUserService(IScreenshotStorageProvider storageProvider, ILogger<ScreenshotUserService> logger)
    {
        _storageProvider = storageProvider;
        _logger = logger;
    }

    public UserCaptureDirectory BuildUser(int userId) => new(userId, CaptureFileHelper.GetUserPath(userId));

    /// <summary>
    /// Deletes the user's folder with all devices in it.
    /// </summary>
    public async Task DeleteUserAsync(UserCaptureDirectory user, ScreenshotDeleteReason deleteReason, CancellationToken cancellationToken)
    {
        await _storageProvider.DeleteDirectoryAsync(user.Path, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Screenshots of user {UserId} deleted ({Reason})", user.UserId, deleteReason);
    }
}
