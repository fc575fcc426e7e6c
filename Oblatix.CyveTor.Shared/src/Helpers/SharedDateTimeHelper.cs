namespace Oblatix.CyveTor.Shared.Helpers;

public static class SharedDateTimeHelper
{
    /// <summary>The calendar day of the time.</summary>
    public static Date ToDate(this DateTime value) => new(value);

    /// <summary>
    /// How much of the span from <paramref name="start"/> to <paramref name="end"/> lies within the
    /// day that starts at <paramref name="date"/> (midnight to midnight); zero when none.
    /// </summary>
    public static TimeSpan GetDateDuration(DateTime date, DateTime start, DateTime end)
    {
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);
        var from = start > dayStart ? start : dayStart;
        var to = end < dayEnd ? end : dayEnd;
        return to > from ? to - from : TimeSpan.Zero;
    }
}
