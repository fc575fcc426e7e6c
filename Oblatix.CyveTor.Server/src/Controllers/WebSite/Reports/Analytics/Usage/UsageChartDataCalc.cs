/*
 * Builds a time-of-day usage chart by cutting the day into fixed-minute slots and giving each user
 * or summary group, per slot, the share of its active days whose active times overlap that slot.
 * Each active time is first converted to time elapsed since the shifted day start, then tested
 * against every slot. Shares with the same slot start are summed into one item. SplitInterval
 * separately folds intervals that run outside one day back into the 0 to 24 hour range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public static class UsageChartDataCalc
{
    /// <summary>
    /// Both ends are inclusive, so slots that merely touch, like 0–14 and 14–29 minutes, count as
    /// overlapping.
    /// </summary>
    private static bool IntervalOverlap(Interval<TimeSpan> one, Interval<TimeSpan> two)
    {
        if (two.Start > one.End)
            return false;

        if (one.Start > two.End)
            return false;

        return true;
    }

    /// <summary>
    /// Slots always step forward from startValue, whichever end is larger, and the last slot can
    /// run past endValue when the span is not a multiple of interval.
    /// </summary>
    private static IEnumerable<Interval<TimeSpan>> GetIntervals(this TimeSpan startValue, TimeSpan endValue,
        int interval)
    {
        var dif = endValue > startValue
            ? (endValue - startValue)
            : (startValue - endValue);

        // Whole minutes only; for 0 to 1439 with interval 15, i runs 0, 15, …, 1425, giving 96
        // slots that end at 1439.
        var end = (int)dif.TotalMinutes;
        for (var i = 0; i <= end; i += interval)
            yield return Interval.Create(startValue.Add(TimeSpan.FromMinutes(i)),
                startValue.Add(TimeSpan.FromMinutes(i + interval - 1)));
    }

    public static Interval<TimeSpan>[] SplitInterval(Interval<TimeSpan> i)
    {
        var offset = TimeSpan.FromDays(1);
        // Wholly before midnight, so it is moved one day forward: -2h to -1h becomes 22h to 23h.
        if (i.End <= TimeSpan.Zero)
            return [Interval.Create(offset + i.Start, offset + i.End)];

        // Crosses midnight from the day before: -1h to 2h becomes 0 to 2h plus 23h to 24h.
        if (i.Start < TimeSpan.Zero)
            return
            [
                Interval.Create(TimeSpan.Zero, i.End),
                Interval.Create(offset + i.Start, offset)
            ];

        // Starts on a later day, so both ends are reduced modulo one day: 25h to 26h becomes 1h to
        // 2h.
        if (i.Start >= offset)
            return [Interval.Create(TimeSpan.FromTicks(i.Start.Ticks % offset.Ticks), 
                TimeSpan.FromTicks(i.End.Ticks % offset.Ticks))];

        // Starts inside the day but ends after it: 23h to 25h becomes 0 to 1h plus 23h to 24h.
        if (i.End > offset)
            return
            [
                Interval.Create(TimeSpan.Zero, TimeSpan.FromTicks(i.End.Ticks % offset.Ticks)),
                Interval.Create(i.Start, offset)
            ];

        return [i];
    }

    /// <summary>
    /// A user with no active day gets 0 for every slot. Example: one user active in a slot on 3 of
    /// 4 days and another on 2 of 2 days gives 0.75 + 1.0 = 1.75 for that slot.
    /// </summary>
    public static UsageChartDataItem[] CalculateForDayWorkSummaries(int intervalLength, DayStartShift dayStartShift,
        Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaries)
    {
        // Slots cover minutes 0 to 1439, counted from the day start rather than from midnight.
        var intervals = TimeSpan.FromHours(0).GetIntervals(TimeSpan.FromMinutes((24 * 60) - 1), intervalLength);
        return dayWorkSummaries.SelectMany(group =>
        {
            var intervalsByActiveDay = group.Value
                .Where(d => d.ActiveTime > TimeSpanSeconds.Zero)
                .Select(i => i.ActiveTimes);

            var noOfActiveDays = group.Value.Count(d => d.ActiveTime > TimeSpanSeconds.Zero);

            return intervals.Select(i =>
            {
                // A day counts once per slot even when several of its active times overlap it.
                var res = intervalsByActiveDay.Count(iad =>
                    iad.Any(di => IntervalOverlap(
                        new Interval<TimeSpan>(
                            di.Start.StartTimeToElapsedSinceDayStart(dayStartShift),
                            di.End.EndTimeToElapsedSinceDayStart(dayStartShift)), i)));

                // The day start is added back without wrapping, so slot 1425 with a 360-minute day
                // start gives 1785.
                return new UsageChartDataItem
                {
                    IntervalStartInMinute = (int)(i.Start.TotalMinutes + dayStartShift.DayStartTime().ToTimeSpanSeconds().TotalMinutes),
                    AverageActivityCount = noOfActiveDays == 0 ? 0 : (double)res / noOfActiveDays
                };
            });
        }).ToArray().Pipe(list => list.GroupBy(x => x.IntervalStartInMinute)
            .ToDictionary(g => g.Key, g => g.ToArray())
            .Select(g => new UsageChartDataItem()
            {
                IntervalStartInMinute = g.Key,
                AverageActivityCount = g.Value.Sum(x => x.AverageActivityCount)
            }).ToArray());
    }

    public static UsageChartDataItem[] CalculateForGroupedDayWorkSummaries(int intervalLength,
        DayStartShift dayStartShift,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> dayWorkSummaries)
    {
        var intervals = TimeSpan.FromHours(0).GetIntervals(TimeSpan.FromMinutes((24 * 60) - 1), intervalLength);
        return dayWorkSummaries.SelectMany(group =>
        {
            // A date is active if any of its summaries has positive active time; dates with none
            // yield empty sequences, so they never add to res.
            var noOfActiveDays = group.Value.Count(d => d.Value.Any(v => v.ActiveTime > TimeSpanSeconds.Zero));
            // The active summaries of one date are tested together against every slot.
            var intervalsByActiveDay = group.Value.Select(v => v.Value.Where(d => d.ActiveTime > TimeSpanSeconds.Zero)
                .SelectMany(i => i.ActiveTimes));

            return intervals.Select(i =>
            {
                var res = intervalsByActiveDay.Count(iad =>
                    iad.Any(di => IntervalOverlap(
                        new Interval<TimeSpan>(
                            di.Start.StartTimeToElapsedSinceDayStart(dayStartShift),
                            di.End.EndTimeToElapsedSinceDayStart(dayStartShift)), i)));

                return new UsageChartDataItem
                {
                    IntervalStartInMinute = (int)(i.Start.TotalMinutes + dayStartShift.DayStartTime().ToTimeSpanSeconds().TotalMinutes),
                    AverageActivityCount = noOfActiveDays == 0 ? 0 : (double)res / noOfActiveDays
                };
            });
        }).ToArray().Pipe(list => list.GroupBy(x => x.IntervalStartInMinute)
            .ToDictionary(g => g.Key, g => g.ToArray())
            .Select(g => new UsageChartDataItem()
            {
                IntervalStartInMinute = g.Key,
                AverageActivityCount = g.Value.Sum(x => x.AverageActivityCount)
            }).ToArray());
    }
}
