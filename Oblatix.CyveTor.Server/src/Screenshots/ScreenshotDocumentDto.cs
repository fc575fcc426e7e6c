/*
 * Settable shape of a screenshot document with Timestamp held as a string, plus helpers that join
 * a user id and environment id into one slash-separated id and split it back.
 */
namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotDocumentDto
{
    public string? UserId { get; set; }
    public string EnvironmentId { get; set; }
    public string StorageId { get; set; }
    public long Sequence { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    
    public DateTime UpdatedUtcTime { get; set; }
    
    public static string CreateComputedId(string userId, string environmentId)
    {
        return $"{userId}/{environmentId}";
    }

    public static string GetEnvironmentIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 1);
    }
    public static string GetUserIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 0);
    }
    private static string GetValueFromComputedId(string computedId, int index)
    {
        // Splits on every '/', so "u1/env1" gives "u1" at index 0 and "env1" at index 1. An id
        // with no '/' has no index 1 and throws IndexOutOfRangeException.
        return computedId.Split('/')[index];
    }

    
    public string Timestamp { get; set; }
}
