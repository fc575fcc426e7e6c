using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Tags.Labels;

public static class SaveTagHelper
{
    /// <summary>
    /// The time ranges a tagging covers. Without eachDay it is the range itself. With eachDay the
    /// range gives a time of day (from start's to end's) that is tagged on every day from start's
    /// day to end's day, e.g. 9:00 Monday to 17:00 Wednesday gives 9:00-17:00 on each of the
    /// three days; onlyWeekdays leaves Saturdays and Sundays out.
    /// </summary>
    public static IEnumerable<Interval<DateTimeSeconds>> GetTagTimeIntervals(DateTimeSeconds start, DateTimeSeconds end,
        bool eachDay, bool onlyWeekdays)
    {
        DateTime startTime = start;
        DateTime endTime = end;
        if (!eachDay)
        {
            yield return Interval.Create(start, end);
            yield break;
        }

        var startOfDay = startTime.TimeOfDay;
        var endOfDay = endTime.TimeOfDay;
        if (endOfDay <= startOfDay)
            endOfDay += TimeSpan.FromDays(1);

        for (var day = startTime.Date; day <= endTime.Date; day = day.AddDays(1))
        {
            if (onlyWeekdays && day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                continue;
            yield return Interval.Create<DateTimeSeconds>(day + startOfDay, day + endOfDay);
        }
    }
}
