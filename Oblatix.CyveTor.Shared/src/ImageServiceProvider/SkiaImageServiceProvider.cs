using Oblatix.CyveTor.Shared.Screenshots.Helpers;
using Oblatix.CyveTor.Shared.Screenshots.Image;
using SkiaSharp;

namespace Oblatix.CyveTor.Shared.ImageServiceProvider;

/// <summary>
/// <see cref="IImageServiceProvider"/> on SkiaSharp.
/// </summary>
public class SkiaImageServiceProvider : IImageServiceProvider
{
    private const int ThumbnailQuality = 80;

    public byte[] CreateRectangle(int width, int height, string color)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "The size must be positive.");

        var fill = SKColor.TryParse(color ?? string.Empty, out var parsed) ? parsed : SKColors.Transparent;
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        bitmap.Erase(fill);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public byte[]? CreateThumbnail(byte[] image, int maxWidth, int maxHeight, string fileExtension)
    {
        using var source = SKBitmap.Decode(image);
        if (source is null)
            return null;

        var original = new ImageSize(source.Width, source.Height);
        var size = ImageSizeScalingHelper.UniformScaleByMaxResolution(original, new ImageSize(maxWidth, maxHeight));
        if (ImageSizeScalingHelper.IsUpscaled(size, original))
            size = original;

        using var scaled = source.Resize(new SKImageInfo(size.Width, size.Height, source.ColorType, source.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell));
        if (scaled is null)
            return null;

        var format = (fileExtension ?? string.Empty).TrimStart('.').ToLowerInvariant() switch
        {
            "png" => SKEncodedImageFormat.Png,
            "webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Jpeg,
        };
        using var encoded = SKImage.FromBitmap(scaled);
        using var data = encoded.Encode(format, ThumbnailQuality);
        return data?.ToArray();
    }
}
