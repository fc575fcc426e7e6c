/*
 * Pairs a user id with a storage id for a screenshot environment.
 */
namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotEnvironmentData
{
    public string UserId { get; set; }
    public string StorageId { get; set; }
}
