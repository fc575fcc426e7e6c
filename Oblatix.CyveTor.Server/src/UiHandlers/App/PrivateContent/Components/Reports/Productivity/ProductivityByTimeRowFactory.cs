/*
 * Lazily turns per-day productivity times into one row per date interval. The intervals come from
 * splitting the range by grouping, first weekday and allowed weekdays. Times are sorted by date
 * and walked alongside the intervals. The local functions share the current interval and both
 * running sums, with MoveNext advancing the interval and resetting the sums.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity;

public static class ProductivityByTimeRowFactory
{
    public static IEnumerable<ProductivityByTimeRow> CreateProductivityByTimeRows(
        this IEnumerable<UserHourGroupTime<ProductivityType>> times,
        DateOnly from,
        DateOnly to,
        GroupByTime groupByTime,
        DayOfWeek firstDayOfWeek,
        HashSet<DayOfWeek> daysOfWeek
    )
    {
        // Disposed when enumeration ends or the caller stops early.
        using var dateIntervalEnumerator = Interval
            .Create(from, to)
            .GetDateIntervals(groupByTime, firstDayOfWeek, daysOfWeek)
            .GetEnumerator();

        var currentInterval = Interval.Create(DateOnly.MinValue, DateOnly.MinValue);
        var productive = TimeSpanSeconds.Zero;
        var unproductive = TimeSpanSeconds.Zero;

        // With no intervals at all, nothing is yielded.
        if (!MoveNext()) {
            yield break;
        }

        foreach (var time in times.OrderBy(t => t.Date)) {
            // Only the end is checked, so a time dated before the current interval's start is
            // counted toward it.
            if (time.Date > currentInterval.End) {
                yield return CreateRow();

                // Once intervals run out, any later times are dropped.
                if (!MoveNext()) {
                    yield break;
                }

                // Skipped intervals yield rows with zero totals: with weekly groups and times in
                // weeks one and three, week two yields a zero row.
                while (time.Date > currentInterval.End) {
                    yield return CreateRow();

                    if (!MoveNext()) {
                        yield break;
                    }
                }
            }

            // Other productivity types add to neither sum.
            if (time.GroupId == ProductivityType.Productive) {
                productive = productive + time.TotalTime;
            } else if (time.GroupId == ProductivityType.Unproductive) {
                unproductive = unproductive + time.TotalTime;
            }
        }

        // The final interval appears only if it holds time, and intervals after the last time
        // never yield rows.
        if (productive > TimeSpanSeconds.Zero || unproductive > TimeSpanSeconds.Zero) {
            yield return CreateRow();
        }

        yield break;

        bool MoveNext()
        {
            if (!dateIntervalEnumerator.MoveNext()) {
                return false;
            }

            currentInterval = dateIntervalEnumerator.Current;
            productive = TimeSpanSeconds.Zero;
            unproductive = TimeSpanSeconds.Zero;

            return true;
        }

        ProductivityByTimeRow CreateRow()
        {
            return ProductivityByTimeRow.Create(
                currentInterval.Start,
                productive,
                unproductive
            );
        }
    }
}
