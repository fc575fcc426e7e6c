/*
 * Records carrying screenshot helper outcomes: an optional error with status code and message,
 * plus a document, a timestamped update diff list, or an image stream with extension.
 */
using System.IO;
using Oblatix.CyveTor.Server.Screenshots;

namespace Oblatix.CyveTor.Server.Controllers.Shared;

public record ScreenshotHelperResult(
    ScreenshotHelperErrorResult? Error,
    ScreenshotDocument? Document = null,
    (string UpdateTimestamp, ScreenshotListUpdateDiff[] ScreenshotListUpdateDiff)? Updates = null);

public record ScreenshotHelperImageStreamResult(
    ScreenshotHelperErrorResult? Error,
    Stream? ImageStream = null,
    string? Extension = null);

/// <summary>
/// Both members default to null, so a caller can supply only a status code or only a message.
/// </summary>
public record ScreenshotHelperErrorResult(
    int? StatusCode = null,
    string? ErrorMessage = null);
