/*
 * Records for a screenshot list. Each entry links a screenshot key to its full-size and thumbnail
 * URLs, and a diff carries the same three values for a changed item. The state holds the keyed
 * entries with current and previous timestamps and a time range.
 */
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public record ScreenshotListUpdateStateEntry(ScreenshotKey Key, string ScreenshotFileUrl, string ThumbnailUrl);

public record ScreenshotListUpdateDiff(ScreenshotKey Key, string ScreenshotFileUrl, string ThumbnailUrl);

public record ScreenshotListUpdateState(
    Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> Data, 
    string Timestamp,
    string PreviousTimestamp,
    DateTimeOffset FromTime,
    DateTimeOffset ToTime)
{
    public static ScreenshotListUpdateState Create(
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData,
        DateTimeOffset fromTime,
        DateTimeOffset toTime)
    {
        // Only data and the range come from the caller; the helper builds the record, so Timestamp
        // and PreviousTimestamp are set there.
        return ScreenshotListUpdateStateHelper.CreateNew(newData, fromTime, toTime);
        
    }
}
