/*
 * One screenshot entry: its time, original pixel size, an application-changed flag, and image and
 * thumbnail URLs.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3ScreenshotResource
{
    public DateTimeOffset Time { get; set; }

    public V3ScreenshotSizeResource? OriginalSize { get; set; }

    public bool ApplicationChanged { get; set; }

    public string? Url { get; set; }

    public string? ThumbnailUrl { get; set; }

    public static V3ScreenshotResource Create(
        DateTimeOffset time, V3ScreenshotSizeResource originalSize, bool applicationChanged, string url, string thumbnailUrl)
    {
        return new()
        {
            Time = time,
            OriginalSize = originalSize,
            ApplicationChanged = applicationChanged,
            Url = url,
            ThumbnailUrl = thumbnailUrl
        };
    }
}
