namespace Oblatix.CyveTor.Shared.Intervals;

public static class IntervalExtensions
{
    /// <summary>The smallest interval that covers all the given ones.</summary>
    public static Interval<T> GetSpan<T>(IEnumerable<Interval<T>> intervals)
    {
        var comparer = Comparer<T>.Default;
        Interval<T>? span = null;
        foreach (var interval in intervals)
        {
            span = span is null
                ? interval
                : new Interval<T>(
                    comparer.Compare(interval.Start, span.Start) < 0 ? interval.Start : span.Start,
                    comparer.Compare(interval.End, span.End) > 0 ? interval.End : span.End);
        }

        return span ?? throw new ArgumentException("At least one interval is needed.", nameof(intervals));
    }

    /// <summary>
    /// Joins overlapping and touching intervals; the result is ordered by start and has no overlaps.
    /// </summary>
    public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals)
    {
        var comparer = Comparer<T>.Default;
        Interval<T>? current = null;
        foreach (var interval in intervals.OrderBy(i => i.Start, comparer))
        {
            if (current is null)
            {
                current = interval;
            }
            else if (comparer.Compare(interval.Start, current.End) <= 0)
            {
                if (comparer.Compare(interval.End, current.End) > 0)
                {
                    current = current with { End = interval.End };
                }
            }
            else
            {
                yield return current;
                current = interval;
            }
        }

        if (current is not null)
        {
            yield return current;
        }
    }

    /// <summary>
    /// The parts of <paramref name="intervals"/> not covered by any of <paramref name="toSubtract"/>
    /// (half-open intervals; empty pieces are dropped). The order of the source is kept.
    /// </summary>
    public static IEnumerable<Interval<T>> SubtractIntervals<T>(this IEnumerable<Interval<T>> intervals, IEnumerable<Interval<T>> toSubtract)
    {
        var comparer = Comparer<T>.Default;
        var subtract = toSubtract.JoinIntervals().ToArray();
        foreach (var interval in intervals)
        {
            var start = interval.Start;
            var end = interval.End;
            foreach (var s in subtract)
            {
                if (comparer.Compare(start, end) >= 0)
                {
                    break;
                }

                if (comparer.Compare(s.End, start) <= 0)
                {
                    continue;
                }

                if (comparer.Compare(s.Start, end) >= 0)
                {
                    break;
                }

                if (comparer.Compare(s.Start, start) > 0)
                {
                    yield return new Interval<T>(start, s.Start);
                }

                start = comparer.Compare(s.End, start) > 0 ? s.End : start;
            }

            if (comparer.Compare(start, end) < 0)
            {
                yield return new Interval<T>(start, end);
            }
        }
    }

    /// <summary>
    /// The number of work days in a date interval (both ends included): days that are additional
    /// work days, or that are neither weekend days nor work-free days. A null interval has none.
    /// </summary>
    public static int WorkDays(this Interval<DateOnly>? interval, IReadOnlySet<DateOnly> workFreeDays, IReadOnlySet<DateOnly> additionalWorkDays)
    {
        if (interval is null)
        {
            return 0;
        }

        var count = 0;
        for (var date = interval.Start; date <= interval.End; date = date.AddDays(1))
        {
            if (additionalWorkDays.Contains(date)
                || (date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !workFreeDays.Contains(date)))
            {
                count++;
            }

            if (date == DateOnly.MaxValue)
            {
                break;
            }
        }

        return count;
    }
}
