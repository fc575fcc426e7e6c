/*
 * Carries one screenshot's URLs, dimensions and position for display; the neighbouring positions
 * are nullable, so either can be absent.
 */
namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotViewModel
{
    public string? TimelineKey { get; set; }
    public string? FullSize { get; set; }
    public string? Thumbnail { get; set; }
    public long ScreenshotAt { get; set; }
    public long? NextScreenshotAt { get; set; }
    public long? PreviousScreenshotAt { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
