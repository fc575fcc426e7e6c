using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Foundation;

public class IntervalTests
{
    private static readonly IReadOnlySet<DateOnly> None = new HashSet<DateOnly>();

    private static Interval<DateTimeSeconds> Span(int fromHour, int toHour) =>
        Interval.Create<DateTimeSeconds>(new DateTime(2024, 5, 6).AddHours(fromHour), new DateTime(2024, 5, 6).AddHours(toHour));

    [Fact]
    public void AnnualLeaveCountsOnlyTheYearsWorkDaysAndSpendsCarryOverFirst()
    {
        // Fri 2023-12-29 .. Fri 2024-01-05: in 2024 Mon 1 Jan is work free, Sat 6 Jan is an additional
        // work day of another leave; the first leave has 4 work days in 2024 (2, 3, 4, 5 Jan).
        var leaves = new[]
        {
            new UserLeaveInterval(1, new DateOnly(2023, 12, 29), new DateOnly(2024, 1, 5), DayFractionType.FullDay),
            new UserLeaveInterval(1, new DateOnly(2024, 1, 6), new DateOnly(2024, 1, 7), DayFractionType.HalfDay),
        };
        var workFree = new HashSet<DateOnly> { new(2024, 1, 1) };
        var additional = new HashSet<DateOnly> { new(2024, 1, 6) };

        var taken = AnnualLeaveTaken.Create(2024, 3m, new DateOnly(2024, 1, 31), leaves, workFree, additional);

        // 4 days: 3 from carry-over, 1 regular; then the half day on the additional work day counts
        // 0.5 regular (the carry-over is used up).
        Assert.Equal(3m, taken.CarryOverDays);
        Assert.Equal(1.5m, taken.Days);
    }

    [Fact]
    public void AHalfDayLeaveSpendsHalfADayOfCarryOverPerWorkDay()
    {
        // Tue 2 .. Thu 4 Jan 2024: 3 work days at half a day each are 1.5 days, all from carry-over.
        var leaves = new[] { new UserLeaveInterval(1, new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 4), DayFractionType.HalfDay) };

        var taken = AnnualLeaveTaken.Create(2024, 2m, new DateOnly(2024, 1, 31), leaves, None, None);

        Assert.Equal(1.5m, taken.CarryOverDays);
        Assert.Equal(0m, taken.Days);
    }

    [Fact]
    public void DateIntervalsIncludeBothEndsAndIntersectToNullWhenApart()
    {
        var january = Interval.Create(new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 31));

        Assert.True(Interval.Create(new DateOnly(2024, 1, 31), new DateOnly(2024, 2, 2)).Overlaps(january));
        Assert.Null(Interval.Create(new DateOnly(2024, 2, 1), new DateOnly(2024, 2, 2)).Intersect(january));
        Assert.Equal(0, january.Intersect(Interval.Create(new DateOnly(2024, 2, 1), new DateOnly(2024, 2, 2))).WorkDays(None, None));
        Assert.Equal(23, january.WorkDays(None, None));
    }

    [Fact]
    public void JoinedTimelineTimesSubtractInactiveTaggedTimeAndMergeOverlaps()
    {
        var first = new WorkTimelineTimes(new DateOnly(2024, 5, 6), new DateOnly(2024, 5, 6),
            [Span(8, 12), Span(13, 15)], [Span(10, 11)], [Span(10, 11)], []);
        var second = new WorkTimelineTimes(new DateOnly(2024, 5, 5), new DateOnly(2024, 5, 7),
            [Span(11, 14)], [Span(9, 10)], [], [Span(7, 8)]);

        var joined = new[] { first, second }.JoinTimes();

        // 8-12 and 11-14 and 13-15 minus 10-11, joined: 8-10, 11-15.
        Assert.Equal([Span(8, 10), Span(11, 15)], joined.ActiveTimes);
        Assert.Equal([Span(9, 11)], joined.TaggedTimes);
        Assert.Equal(new DateOnly(2024, 5, 5), joined.FirstActivityStartDate);
        Assert.Equal(new DateOnly(2024, 5, 7), joined.LastActivityEndDate);
    }

    [Fact]
    public void SubtractingLeavesThePiecesOutsideAndDropsEmptyOnes()
    {
        var result = new[] { Interval.Create(0L, 10L), Interval.Create(20L, 30L) }
            .SubtractIntervals([Interval.Create(2L, 4L), Interval.Create(3L, 6L), Interval.Create(20L, 30L)])
            .ToArray();

        Assert.Equal([Interval.Create(0L, 2L), Interval.Create(6L, 10L)], result);
    }
}
