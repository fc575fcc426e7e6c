/*
 * Wraps a single timestamp, `CurrentTime`, as the body sent for thumbnail generation.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3GenerateThumbnailsPatchResource
{
    public DateTimeOffset CurrentTime { get; set; }

    public static V3GenerateThumbnailsPatchResource Create(DateTimeOffset currentTime)
    {
        return new()
        {
            CurrentTime = currentTime
        };
    }
}
