using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Shared.Intervals;

public static class DateIntervalExtensions
{
    /// <summary>
    /// Splits a date range (both ends included) into the periods of <paramref name="groupByTime"/>:
    /// days, weeks starting on <paramref name="firstDayOfWeek"/>, calendar months or years, each cut
    /// to the range, in date order. Grouped by day, only the days of <paramref name="daysOfWeek"/>
    /// are given (null or empty: all days).
    /// </summary>
    public static IEnumerable<Interval<DateOnly>> GetDateIntervals(
        this Interval<DateOnly> range,
        GroupByTime groupByTime,
        DayOfWeek firstDayOfWeek,
        IReadOnlyCollection<DayOfWeek>? daysOfWeek = null)
    {
        var start = range.Start;
        while (start <= range.End)
        {
            var periodEnd = groupByTime switch
            {
                GroupByTime.Day => start,
                GroupByTime.Week => start.AddDays(6 - ((int)start.DayOfWeek - (int)firstDayOfWeek + 7) % 7),
                GroupByTime.Month => new DateOnly(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month)),
                GroupByTime.Year => new DateOnly(start.Year, 12, 31),
                _ => throw new ArgumentOutOfRangeException(nameof(groupByTime), groupByTime, null),
            };
            var end = periodEnd < range.End ? periodEnd : range.End;
            if (groupByTime != GroupByTime.Day || daysOfWeek is null || daysOfWeek.Count == 0 || daysOfWeek.Contains(start.DayOfWeek))
            {
                yield return new Interval<DateOnly>(start, end);
            }

            if (end == DateOnly.MaxValue)
            {
                yield break;
            }

            start = end.AddDays(1);
        }
    }
}
