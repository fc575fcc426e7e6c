/*
 * Mutable mirror of ScreenshotDocument for serialization, with Timestamp as a string, plus helpers
 * that join and split the "userId/environmentId" computed id.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotDocumentDto
{
    private const char Separator = '/';

    public string UserId { get; set; } = null!;

    public string EnvironmentId { get; set; } = null!;

    public string StorageId { get; set; } = null!;

    public long Sequence { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    public static string CreateComputedId(string userId, string environmentId)
    {
        return $"{userId}{Separator}{environmentId}";
    }

    public static string GetEnvironmentIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 1);
    }

    public static string GetUserIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 0);
    }

    /// <summary>
    /// For "u1/e2", component 0 gives "u1" and 1 gives "e2"; round-tripping needs ids without '/',
    /// and an id with no separator makes component 1 throw IndexOutOfRangeException.
    /// </summary>
    private static string GetValueFromComputedId(string computedId, int component)
    {
        return computedId.Split(Separator)[component];
    }

    public string Timestamp { get; set; } = null!;
}
