/*
 * Turns a capture file record into screenshot URLs through IUris, choosing either the full-size or
 * the thumbnail file name.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public interface IScreenshotUrlProvider
{
    string FullSizeUrl(IUris uris, string environmentId, CaptureFile file);
    string ThumbnailUrl(IUris uris, string environmentId, CaptureFile file);
}

public class ScreenshotUrlProvider : IScreenshotUrlProvider
{
    public string FullSizeUrl(IUris uris, string environmentId, CaptureFile file)
    {
        return uris.Screenshot(environmentId, file.CaptureFileName + file.FileExtension);
    }

    public string ThumbnailUrl(IUris uris, string environmentId, CaptureFile file)
    {
        // The thumbnail reuses the capture's FileExtension, so CaptureFileName "a",
        // ThumbnailFileName "a_t" and extension ".png" give "a.png" and "a_t.png".
        return uris.Screenshot(environmentId, file.ThumbnailFileName + file.FileExtension);
    }
}
