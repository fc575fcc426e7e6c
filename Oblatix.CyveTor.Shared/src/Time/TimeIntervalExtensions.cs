using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// Splitting time intervals into shifted days, and joining, subtracting and intersecting the
/// intervals of one shifted day.
/// </summary>
public static class TimeIntervalExtensions
{
    /// <summary>
    /// Splits the interval at the starts of the shifted days, giving for each day it touches the
    /// date of that day and the part of the interval within it. Empty intervals give nothing.
    /// </summary>
    public static IEnumerable<KeyValuePair<DateOnly, TimeOnlyInterval>> GetTimeIntervalsByShiftedDay(
        this Interval<DateTimeSeconds> interval, DayStartShift dayStartShift)
    {
        var start = interval.Start;
        var end = interval.End;
        if (end <= start)
        {
            yield break;
        }

        var date = start.ShiftedStartDate(dayStartShift);
        while (start < end)
        {
            var dayEnd = date.RealDayEndTime(dayStartShift);
            var pieceEnd = dayEnd < end ? dayEnd : end;
            yield return new(date, new TimeOnlyInterval(start.Time, pieceEnd.Time));
            start = pieceEnd;
            date = date.AddDays(1);
        }
    }

    /// <summary>
    /// Splits every interval into shifted days and groups the pieces by day, ordered by date; the
    /// pieces of a day keep the order of the intervals.
    /// </summary>
    public static IEnumerable<KeyValuePair<DateOnly, TimeOnlyInterval[]>> GetTimeIntervalsByShiftedDay(
        this IEnumerable<Interval<DateTimeSeconds>> intervals, DayStartShift dayStartShift) =>
        intervals
            .SelectMany(i => i.GetTimeIntervalsByShiftedDay(dayStartShift))
            .GroupBy(p => p.Key, p => p.Value)
            .OrderBy(g => g.Key)
            .Select(g => new KeyValuePair<DateOnly, TimeOnlyInterval[]>(g.Key, g.ToArray()));

    /// <summary>
    /// Joins overlapping and touching intervals of one shifted day; the result is ordered from
    /// the day start.
    /// </summary>
    public static IEnumerable<TimeOnlyInterval> JoinUnorderedIntervals(this IEnumerable<TimeOnlyInterval> intervals, DayStartShift dayStartShift) =>
        Join(intervals.Select(i => ElapsedInterval.From(i, dayStartShift)))
            .Select(i => i.ToTimeOnlyInterval(dayStartShift));

    /// <summary>
    /// The parts of the intervals not covered by any of <paramref name="toSubtract"/>, all within
    /// the same shifted day. Empty pieces are dropped; the result is ordered from the day start.
    /// </summary>
    public static IEnumerable<TimeOnlyInterval> SubtractIntervals(
        this IEnumerable<TimeOnlyInterval> intervals,
        IEnumerable<TimeOnlyInterval> toSubtract,
        DayStartShift dayStartShift)
    {
        var subtract = Join(toSubtract.Select(i => ElapsedInterval.From(i, dayStartShift))).ToArray();
        foreach (var interval in intervals.Select(i => ElapsedInterval.From(i, dayStartShift)).OrderBy(i => i.Start))
        {
            var start = interval.Start;
            foreach (var s in subtract)
            {
                if (s.End <= start) continue;
                if (s.Start >= interval.End) break;
                if (s.Start > start)
                {
                    yield return new ElapsedInterval(start, s.Start).ToTimeOnlyInterval(dayStartShift);
                }

                start = Math.Max(start, s.End);
                if (start >= interval.End) break;
            }

            if (start < interval.End)
            {
                yield return new ElapsedInterval(start, interval.End).ToTimeOnlyInterval(dayStartShift);
            }
        }
    }

    /// <summary>
    /// For each interval, the parts of <paramref name="others"/> that overlap it (intervals of the
    /// same shifted day; the others in their order).
    /// </summary>
    public static IEnumerable<(TimeOnlyInterval, TimeOnlyInterval[])> IntervalIntersectionsFromOrderedIntervals(
        this IEnumerable<TimeOnlyInterval> intervals,
        IEnumerable<TimeOnlyInterval> others,
        DayStartShift dayStartShift)
    {
        var otherElapsed = others.Select(o => ElapsedInterval.From(o, dayStartShift)).ToArray();
        foreach (var interval in intervals)
        {
            var elapsed = ElapsedInterval.From(interval, dayStartShift);
            var intersections = otherElapsed
                .Select(o => new ElapsedInterval(Math.Max(o.Start, elapsed.Start), Math.Min(o.End, elapsed.End)))
                .Where(i => i.Start < i.End)
                .Select(i => i.ToTimeOnlyInterval(dayStartShift))
                .ToArray();
            yield return (interval, intersections);
        }
    }

    /// <summary>
    /// How often the work was interrupted: the number of gaps between consecutive intervals
    /// (ordered intervals of one day; touching intervals are no gap). None for null or empty.
    /// </summary>
    public static int GetNumberOfInterruptions(this IEnumerable<TimeOnlyInterval>? intervals)
    {
        if (intervals is null)
        {
            return 0;
        }

        var count = 0;
        TimeOnlyInterval? previous = null;
        foreach (var interval in intervals)
        {
            if (previous is not null && interval.Start != previous.End)
            {
                count++;
            }

            previous = interval;
        }

        return count;
    }

    private static IEnumerable<ElapsedInterval> Join(IEnumerable<ElapsedInterval> intervals)
    {
        ElapsedInterval? current = null;
        foreach (var interval in intervals.Where(i => i.End > i.Start).OrderBy(i => i.Start))
        {
            if (current is null)
            {
                current = interval;
            }
            else if (interval.Start <= current.Value.End)
            {
                current = current.Value with { End = Math.Max(current.Value.End, interval.End) };
            }
            else
            {
                yield return current.Value;
                current = interval;
            }
        }

        if (current is not null)
        {
            yield return current.Value;
        }
    }
}
