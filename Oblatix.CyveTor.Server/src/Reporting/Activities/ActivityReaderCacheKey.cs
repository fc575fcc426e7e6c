/*
 * Builds a cache key from a timeline key, a serialized time range and a refresh id, so a change in
 * any of them gives a separate cache entry.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Time.Json;
using System.Linq;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public static class ActivityReaderCacheKey
{
    public static string Format(string timelineKey, DateTimeSeconds from, DateTimeSeconds to, string refreshId)
    {
        return $"{timelineKey},{Format(from)}_{Format(to)}_{refreshId}";
    }

    private static string Format(DateTimeSeconds dateTimeSeconds)
    {
        return DateTimeSecondsJson.Serialize(dateTimeSeconds);
    }
}
