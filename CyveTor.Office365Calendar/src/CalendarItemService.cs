/*
 * Turns a calendar item's stored start and end into offset times in a given zone and clamps them
 * to a local window, returning null when there is no overlap.
 */
using CyveTor.Office365Calendar.Models;

namespace CyveTor.Office365Calendar;

public static class CalendarItemService
{
    public static Office365CalendarItemStartEnd? GetTimes(this CalendarItem item, TimeZoneInfo timeZone,
                                                          DateTime fromLocalTime, DateTime toLocalTime)
    {
        var offset = timeZone.GetUtcOffset(item.Start.DateTime);

        // The offset is added to the stored time, e.g. 10:00 with a +02:00 offset becomes
        // 12:00+02:00; the offset taken at the item's start serves all four values.
        var start = new DateTimeOffset(item.Start.DateTime.Add(offset), offset);
        var end = new DateTimeOffset(item.End.DateTime.Add(offset), offset);
        var from = new DateTimeOffset(fromLocalTime, offset);
        var to =  new DateTimeOffset(toLocalTime, offset);

        // Skip if entirely before the requested range or after it
        if (start > to || end < from)
        {
            return null;
        }

        // Clamp to the range
        start = from > start ? from : start;
        end = to < end ? to : end;

        return new Office365CalendarItemStartEnd(start, end);
    }
}
