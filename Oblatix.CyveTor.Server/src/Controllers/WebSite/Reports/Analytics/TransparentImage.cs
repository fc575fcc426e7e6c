/*
 * Lazily creates a 1x1 rectangle through the image provider and returns that same array on later
 * calls.
 */
using Oblatix.CyveTor.Shared.ImageServiceProvider;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class TransparentImage
{
    private readonly IImageServiceProvider _imageServiceProvider;
    private byte[]? _transparentImage;

    public TransparentImage(IImageServiceProvider imageServiceProvider)
    {
        _imageServiceProvider = imageServiceProvider;
    }
    
    public byte[] Get()
    {
        return _transparentImage ??= _imageServiceProvider.CreateRectangle(1, 1, "FFFFFF");
    }
}
