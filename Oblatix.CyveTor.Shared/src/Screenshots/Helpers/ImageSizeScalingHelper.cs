using Oblatix.CyveTor.Shared.Screenshots.Image;

namespace Oblatix.CyveTor.Shared.Screenshots.Helpers;

public static class ImageSizeScalingHelper
{
    /// <summary>
    /// The size scaled with its aspect ratio kept so that it just fits the box: the side that
    /// reaches the box first touches it (1920x1080 in 320x180 gives 320x180, 1000x1000 gives
    /// 180x180). Small sizes are scaled up as well; no side gets below 1. A size with a side of 0
    /// or less gives the box.
    /// </summary>
    public static ImageSize UniformScaleByMaxResolution(ImageSize size, ImageSize maxSize)
    {
        if (size.Width <= 0 || size.Height <= 0)
            return maxSize;

        var scale = Math.Min((double)maxSize.Width / size.Width, (double)maxSize.Height / size.Height);
        return new ImageSize(
            Math.Max(1, (int)Math.Round(size.Width * scale, MidpointRounding.AwayFromZero)),
            Math.Max(1, (int)Math.Round(size.Height * scale, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Whether the scaled size is larger than the original on either side.
    /// </summary>
    public static bool IsUpscaled(ImageSize scaledSize, ImageSize originalSize) =>
        scaledSize.Width > originalSize.Width || scaledSize.Height > originalSize.Height;
}
