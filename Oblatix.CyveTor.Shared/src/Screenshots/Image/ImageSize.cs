namespace Oblatix.CyveTor.Shared.Screenshots.Image;

public sealed record ImageSize(int Width, int Height);

public static class ImageSizeDefaults
{
    /// <summary>
    /// The box that thumbnails fit in.
    /// </summary>
    public static readonly ImageSize ThumbnailDefaultSize = new(320, 180);
}
