/*
 * Ensures that a thumbnail exists for the one screenshot captured at a requested time. It loads
 * the document's current list state for that instant, picks the entry whose key time and offset
 * match exactly, asks the capture file service to create the thumbnail if needed, and returns at
 * most one diff holding the entry's full-size and thumbnail URLs.
 */
using Oblatix.CyveTor.Shared.Api.Screenshots;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotGenerateThumbnailsService
{
    private readonly ILogger<ScreenshotGenerateThumbnailsService> _logger;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly ScreenshotListUpdateStateReaderService _listUpdateStateReaderService;

    public ScreenshotGenerateThumbnailsService(
        ILogger<ScreenshotGenerateThumbnailsService> logger, 
        ScreenshotCaptureFileService screenshotCaptureFileService,
        ScreenshotListUpdateStateReaderService listUpdateStateReaderService)
    {
        _logger = logger;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _listUpdateStateReaderService = listUpdateStateReaderService;
    }

    /// <summary>
    /// Returns an empty array when no entry matches, the thumbnail could not be ensured, or an
    /// error was logged; otherwise exactly one diff.
    /// </summary>
    public async Task<ScreenshotListUpdateDiff[]> GenerateThumbnailAsync(
        ScreenshotDocument document,
        DateTimeOffset requestedTime, Func<CaptureFile, string> createFullSizeUrl,
        Func<CaptureFile, string> createThumbnailUrl,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(ScreenshotGenerateThumbnailsService) + "." + nameof(GenerateThumbnailAsync));
        // requestedTime.DateTime drops the offset and is passed as both range bounds, so the
        // reader is asked for a single instant.
        var currentState = await _listUpdateStateReaderService.GetCurrentScreenshotStateAsync(document,
                requestedTime.DateTime,  requestedTime.DateTime, createFullSizeUrl, createThumbnailUrl, cancellationToken)
            .ConfigureAwait(false);

        var requestedEntry = await EnsureRequestedThumbnailOrDefaultAsync(
            currentState.Values,
            requestedTime, 
            createThumbnailUrl,
            cancellationToken).ConfigureAwait(false);

        var result = new List<ScreenshotListUpdateDiff>();
        if (requestedEntry != null)
        {
            result.Add(new ScreenshotListUpdateDiff(requestedEntry.Key, requestedEntry.ScreenshotFileUrl, requestedEntry.ThumbnailUrl));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Every failure becomes null, so GenerateThumbnailAsync never throws from this step.
    /// </summary>
    private async Task<ScreenshotListUpdateStateEntry?> EnsureRequestedThumbnailOrDefaultAsync(
        IEnumerable<ScreenshotListUpdateStateEntry> currentStateEntries, DateTimeOffset requestedTime,
        Func<CaptureFile, string> getThumbnailUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            // DateTimeOffset equality compares instants only, so the extra offset check also
            // rejects the same moment recorded in another zone, e.g. 12:00+00:00 against
            // 13:00+01:00.
            var requestedEntry = currentStateEntries.FirstOrDefault(e =>
                e.Key.Time == requestedTime && e.Key.Time.Offset == requestedTime.Offset);
            
            if (requestedEntry == null)
            {
                return null;
            }

            var captureFile = new CaptureFile(requestedEntry.Key);
            var thumbnailExists = await _screenshotCaptureFileService
                .EnsureThumbnailExistsAsync(captureFile, cancellationToken).ConfigureAwait(false);
            if (!thumbnailExists)
            {
                return null;
            }

            // The with expression copies the record, leaving the state entry unchanged and
            // replacing only ThumbnailUrl, built from the same capture file whose thumbnail was
            // just ensured.
            return requestedEntry with
            {
                ThumbnailUrl = getThumbnailUrl(captureFile),
            };
        }
        catch (Exception e)
        {
            // Cancellation is caught here as well and reported as a logged error with a null
            // result.
            _logger.LogError(e, "Error ensuring thumbnail.");
            return null;
        }
    }
}
