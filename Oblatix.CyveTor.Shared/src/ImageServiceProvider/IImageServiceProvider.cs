namespace Oblatix.CyveTor.Shared.ImageServiceProvider;

/// <summary>
/// Makes and scales images.
/// </summary>
public interface IImageServiceProvider
{
    /// <summary>
    /// A PNG of the size filled with the colour, given as hex "RRGGBB" or "AARRGGBB", with or
    /// without '#'. A colour that can't be read gives a transparent image.
    /// </summary>
    byte[] CreateRectangle(int width, int height, string color);

    /// <summary>
    /// The image scaled down, aspect ratio kept, to fit maxWidth x maxHeight (never scaled up),
    /// encoded in the format of the file extension (".png", ".webp", otherwise JPEG). Null when
    /// the bytes are no image that can be read.
    /// </summary>
    byte[]? CreateThumbnail(byte[] image, int maxWidth, int maxHeight, string fileExtension);
}
