/*
 * Loads a user's stored captures for a time range, oldest first, and turns them into a dictionary
 * of update state entries keyed by screenshot key. Each entry always gets a full-size URL. It gets
 * a thumbnail URL only when the thumbnail exists in storage. The caller passes both URL builders,
 * so this service only decides which URLs are present. The result has the same dictionary shape
 * that the update state helpers and GetDiff take.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotListUpdateStateReaderService {
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;

    public ScreenshotListUpdateStateReaderService(ScreenshotCaptureFileService screenshotCaptureFileService) {
        _screenshotCaptureFileService = screenshotCaptureFileService;
    }

    public async Task<Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>> GetCurrentScreenshotStateAsync(ScreenshotDocument document, DateTimeOffset fromTime, DateTimeOffset toTime, Func<CaptureFile, string> createFullSizeUrl, Func<CaptureFile, string> createThumbnailUrl, CancellationToken cancellationToken) {
        using IDisposable? _ = Profiler.Task(nameof(ScreenshotListUpdateStateReaderService) + "." + nameof(GetCurrentScreenshotStateAsync));

        // UserId is parsed as an integer, so a non-numeric id throws FormatException. The range is
        // read from the document's StorageId. Taking .DateTime drops each offset. The end is moved
        // one millisecond later than toTime before it is passed on.
        CaptureFile[] screenshots = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(int.Parse(document.UserId), document.StorageId, fromTime.DateTime, toTime.DateTime.AddMilliseconds(1), CaptureFileOrder.ByTimeAsc, cancellationToken).ConfigureAwait(false);
        var currentState = new Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>();

        foreach (CaptureFile file in screenshots) {
            // One thumbnail check is awaited per capture, one after another, so the time taken
            // grows with the number of captures.
            bool thumbnailExists = await _screenshotCaptureFileService.ThumbnailExistsAsync(file, cancellationToken).ConfigureAwait(false);
            // Dictionary.Add throws if two captures share the same key.
            currentState.Add(file.Key, new ScreenshotListUpdateStateEntry(file.Key, createFullSizeUrl(file), thumbnailExists ? createThumbnailUrl(file) : null));
        }

        return currentState;
    }
}
