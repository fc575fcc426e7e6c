using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Foundation;

public class DayStartShiftTests
{
    private static readonly DayStartShift Four = new(4);

    private static TimeOnlyInterval Times(int fromHour, int fromMinute, int toHour, int toMinute) =>
        new(new TimeOnlySeconds(fromHour, fromMinute, 0), new TimeOnlySeconds(toHour, toMinute, 0));

    [Theory]
    [InlineData("2024-05-06 03:59:59", 4, "2024-05-05")]
    [InlineData("2024-05-06 04:00:00", 4, "2024-05-06")]
    [InlineData("2024-05-06 21:59:59", -2, "2024-05-06")]
    [InlineData("2024-05-06 22:00:00", -2, "2024-05-07")]
    public void ATimeBelongsToTheDayWhoseShiftedStartItHasReached(string time, int shift, string date)
    {
        Assert.Equal(DateOnly.Parse(date), DateTime.Parse(time).ShiftedStartDate(new DayStartShift(shift)));
    }

    [Fact]
    public void TheDayStartEndsThePreviousDayAndStartsTheNext()
    {
        var dayStart = new DateTime(2024, 5, 6, 4, 0, 0);

        Assert.Equal(new DateOnly(2024, 5, 5), dayStart.ShiftedEndDate(Four));
        Assert.Equal(dayStart, (DateTime)new DateOnly(2024, 5, 6).RealDayStartTime(Four));
        Assert.Equal(dayStart.AddDays(1), (DateTime)new DateOnly(2024, 5, 6).RealDayEndTime(Four));
        Assert.Equal(new DateTime(2024, 5, 5, 22, 0, 0), (DateTime)new DateOnly(2024, 5, 6).RealDayStartTime(new DayStartShift(-2)));
    }

    [Fact]
    public void AnActivityOverTheDayStartIsSplitIntoItsShiftedDays()
    {
        var activity = Interval.Create<DateTimeSeconds>(new DateTime(2024, 5, 6, 2, 0, 0), new DateTime(2024, 5, 7, 5, 30, 0));

        var pieces = activity.GetTimeIntervalsByShiftedDay(Four).ToArray();

        Assert.Equal(
            [
                new(new DateOnly(2024, 5, 5), Times(2, 0, 4, 0)),
                new(new DateOnly(2024, 5, 6), Times(4, 0, 4, 0)),
                new KeyValuePair<DateOnly, TimeOnlyInterval>(new DateOnly(2024, 5, 7), Times(4, 0, 5, 30)),
            ],
            pieces);
    }

    [Fact]
    public void ProductivityIntervalsOfADayAreJoinedInTheOrderOfTheShiftedDay()
    {
        var date = new DateOnly(2024, 5, 6);
        var activities = new[]
        {
            new ProductivityActivity(ProductivityType.Productive, date, Times(0, 30, 2, 0)),
            new ProductivityActivity(ProductivityType.Productive, date, Times(23, 0, 1, 0)),
            new ProductivityActivity(ProductivityType.Productive, date, Times(4, 0, 5, 0)),
            new ProductivityActivity(ProductivityType.Neutral, date, Times(3, 0, 4, 0)),
        };

        var intervals = DayProductivityIntervals.Create(date, activities, Four);

        // 04:00 opens the day and 23:00-02:00 runs over midnight, so the order is 04-05, 23-02.
        Assert.Equal([Times(4, 0, 5, 0), Times(23, 0, 2, 0)], intervals.ProductiveIntervals);
        Assert.Equal([Times(3, 0, 4, 0)], intervals.UnproductiveIntervals);
        Assert.Throws<ArgumentException>(() => DayProductivityIntervals.Create(date.AddDays(1), activities, Four));
    }

    [Fact]
    public void IntervalsOfAShiftedDayAreSubtractedAndIntersectedOverMidnight()
    {
        var remote = new[] { Times(22, 0, 3, 0) };

        var withoutOffice = remote.SubtractIntervals([Times(23, 0, 0, 30), Times(2, 0, 4, 0)], Four).ToArray();
        var inHours = Times(22, 0, 3, 0).Intersect(new TimeOnlyHoursInterval(new TimeOnlyHours(23), new TimeOnlyHours(1)), Four);

        Assert.Equal([Times(22, 0, 23, 0), Times(0, 30, 2, 0)], withoutOffice);
        Assert.Equal(Times(23, 0, 1, 0), inHours);
        Assert.Null(Times(5, 0, 6, 0).Intersect(Times(22, 0, 3, 0), Four));
        Assert.Equal(2, new[] { Times(4, 0, 5, 0), Times(5, 0, 6, 0), Times(7, 0, 8, 0), Times(23, 0, 1, 0) }.GetNumberOfInterruptions());
    }
}
