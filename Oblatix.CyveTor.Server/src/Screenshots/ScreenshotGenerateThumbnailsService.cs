/*
 * Ensures the thumbnail exists for one requested screenshot and reports it as a list update.
 * GenerateThumbnailAsync reads the current screenshot state for the document at exactly the
 * requested time and picks the entry whose time and offset both match. It then asks the capture
 * file service to ensure the thumbnail exists and returns either one diff carrying the thumbnail
 * URL or an empty array. Exceptions in the thumbnail step are logged and turned into an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Microsoft.Extensions.Logging;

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
    
    public async Task<ScreenshotListUpdateDiff[]> GenerateThumbnailAsync(
        ScreenshotDocument document, 
        DateTimeOffset requestedTime,
        Func<CaptureFile, string> createFullSizeUrl,
        Func<CaptureFile, string> createThumbnailUrl,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ScreenshotGenerateThumbnailsService.GenerateThumbnailAsync");
        // The same instant is passed as both range ends, so the state covers only the requested
        // time; .DateTime drops the offset and keeps the local clock time.
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> currentScreenshot = await _listUpdateStateReaderService.GetCurrentScreenshotStateAsync(
            document, requestedTime.DateTime, requestedTime.DateTime, createFullSizeUrl, createThumbnailUrl, cancellationToken).ConfigureAwait(false);

        ScreenshotListUpdateStateEntry? requested = 
            await EnsureRequestedThumbnailOrDefaultAsync(
                currentScreenshot.Values, requestedTime, createThumbnailUrl, cancellationToken).ConfigureAwait(false);

        List<ScreenshotListUpdateDiff> updated = new();
        // Null covers no matching entry, a thumbnail that was not generated, or a caught error;
        // each of these gives an empty array.
        if (requested != null)
        {
            updated.Add(new ScreenshotListUpdateDiff(requested.Key, requested.ScreenshotFileUrl, requested.ThumbnailUrl));
        }
            
        return updated.ToArray();
    }

    private async Task<ScreenshotListUpdateStateEntry?> EnsureRequestedThumbnailOrDefaultAsync(
        IEnumerable<ScreenshotListUpdateStateEntry> currentStateEntries, 
        DateTimeOffset requestedTime,
        Func<CaptureFile, string> getThumbnailUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            // DateTimeOffset equality compares instants only, so the Offset check also demands the
            // same offset: 10:00+02:00 and 08:00+00:00 are the same instant, but only the first
            // matches a +02:00 request.
            var requested = currentStateEntries.FirstOrDefault(
                s => s.Key.Time == requestedTime && s.Key.Time.Offset == requestedTime.Offset);
            if (requested == null)
            {
                return null;
            }

            var requestedCaptureFile = new CaptureFile(requested.Key);
            var isThumbnailGenerated = await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(
                requestedCaptureFile, cancellationToken).ConfigureAwait(false);
            if (!isThumbnailGenerated)
            {
                return null;
            }

            // The with expression copies the entry and replaces only ThumbnailUrl with the URL
            // built for this capture file.
            return requested with { ThumbnailUrl = getThumbnailUrl(requestedCaptureFile) };
        }
        catch (Exception e)
        {
            // Every exception is logged and swallowed here, cancellation included, so the caller
            // sees no diff instead of a fault.
            _logger.LogError(e, "Error ensuring thumbnail.");
            return null;
        }
    }
}
