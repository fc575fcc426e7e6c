using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

public class ScreenshotStorageService
{
    /// <summary>
    /// The capture file of an uploaded screenshot; fileExtension comes with its dot (".jpeg").
    /// </summary>
    public CaptureFile CreateCaptureFile(int userId, string storageId, DateTimeOffset time, int? width, int? height, long? sequence, bool? applicationChanged, string fileExtension)
    {
        if (string.IsNullOrEmpty(storageId) || storageId.IndexOfAny(['/', '\\']) >= 0 || storageId is "." or "..")
            throw new ArgumentException("Invalid storage id.", nameof(storageId));
        if (string.IsNullOrEmpty(fileExtension) || fileExtension[0] != '.' || fileExtension.Length == 1
            || fileExtension.Skip(1).Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new ArgumentException("Invalid file extension: " + fileExtension, nameof(fileExtension));

        return new CaptureFile(new ScreenshotKey(userId, storageId, time, width, height, sequence, applicationChanged, fileExtension.ToLowerInvariant()));
    }
}
