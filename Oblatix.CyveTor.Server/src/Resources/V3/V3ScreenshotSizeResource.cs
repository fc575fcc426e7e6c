/*
 * Width and height pair, used for a screenshot's original size.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3ScreenshotSizeResource
{
    public int Width { get; set; }

    public int Height { get; set; }

    public static V3ScreenshotSizeResource Create(int width, int height)
    {
        return new()
        {
            Width = width,
            Height = height
        };
    }
}
