/*
 * Settable user id and storage id pair for one screenshot environment.
 */
namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotEnvironmentData
{
    public string UserId { get; set; } = null!;
    public string StorageId { get; set; } = null!;
}
