namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// Calendar helpers for DateOnly and DateTime, and the link between dates and shifted days.
/// </summary>
public static class DateOnlyExtensions
{
    /// <summary>Every date from <paramref name="from"/> to <paramref name="to"/>, both included; none when to is before from.</summary>
    public static IEnumerable<DateOnly> Through(this DateOnly from, DateOnly to)
    {
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            yield return date;
            if (date == DateOnly.MaxValue)
            {
                yield break;
            }
        }
    }

    public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
    public static bool IsWeekDay(this DateOnly date) => !date.IsWeekend();

    public static DateOnly MonthStart(this DateOnly date) => new(date.Year, date.Month, 1);
    public static DateOnly MonthEnd(this DateOnly date) => new(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

    /// <summary>The 1st or the 16th of the month, whichever half the date is in.</summary>
    public static DateOnly HalfMonthStart(this DateOnly date) => new(date.Year, date.Month, date.Day <= 15 ? 1 : 16);

    /// <summary>The 15th or the last day of the month, whichever half the date is in.</summary>
    public static DateOnly HalfMonthEnd(this DateOnly date) => date.Day <= 15 ? new(date.Year, date.Month, 15) : date.MonthEnd();

    public static DateOnly YearStart(this DateOnly date) => new(date.Year, 1, 1);
    public static DateOnly YearEnd(this DateOnly date) => new(date.Year, 12, 31);

    /// <summary>The first day of the week that contains the date, weeks starting on <paramref name="firstDayOfWeek"/>.</summary>
    public static DateOnly WeekStart(this DateOnly date, DayOfWeek firstDayOfWeek = DayOfWeek.Monday) =>
        date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));

    /// <summary>The last day of the week that contains the date, weeks starting on <paramref name="firstDayOfWeek"/>.</summary>
    public static DateOnly WeekEnd(this DateOnly date, DayOfWeek firstDayOfWeek = DayOfWeek.Monday) =>
        date.WeekStart(firstDayOfWeek).AddDays(6);

    /// <summary>
    /// The moment the shifted day <paramref name="date"/> starts: midnight plus the shift
    /// (with +4h, 04:00 of the date; with -2h, 22:00 of the day before).
    /// </summary>
    public static DateTimeSeconds RealDayStartTime(this DateOnly date, DayStartShift dayStartShift) =>
        date.ToDateTime(TimeOnly.MinValue).AddHours(dayStartShift.Hours);

    /// <summary>The moment the shifted day <paramref name="date"/> ends, which is the start of the next one.</summary>
    public static DateTimeSeconds RealDayEndTime(this DateOnly date, DayStartShift dayStartShift) =>
        date.AddDays(1).RealDayStartTime(dayStartShift);

    /// <summary>The shifted day a moment belongs to as a start time: the day start itself opens the new day.</summary>
    public static DateOnly ShiftedStartDate(this DateTime time, DayStartShift dayStartShift) =>
        DateOnly.FromDateTime(time.AddHours(-dayStartShift.Hours));

    /// <summary>The shifted day a moment belongs to as an end time: the day start itself still closes the previous day.</summary>
    public static DateOnly ShiftedEndDate(this DateTime time, DayStartShift dayStartShift) =>
        DateOnly.FromDateTime(time.AddHours(-dayStartShift.Hours).AddTicks(-1));

    public static DateOnly ShiftedStartDate(this DateTimeOffset time, DayStartShift dayStartShift) => time.DateTime.ShiftedStartDate(dayStartShift);
    public static DateOnly ShiftedEndDate(this DateTimeOffset time, DayStartShift dayStartShift) => time.DateTime.ShiftedEndDate(dayStartShift);

    /// <summary>The shifted day an activity starting at <paramref name="time"/> (its local clock time) belongs to.</summary>
    public static DateOnly AsStartDateOnly(this DateTimeOffset time, DayStartShift dayStartShift) => time.ShiftedStartDate(dayStartShift);

    /// <summary>The shifted day an activity ending at <paramref name="time"/> (its local clock time) ends in.</summary>
    public static DateOnly AsEndDateOnly(this DateTimeOffset time, DayStartShift dayStartShift) => time.ShiftedEndDate(dayStartShift);

    public static DateOnly AsStartDateOnly(this DateTimeOffset time, TimeSpan dayStartShift) => DateOnly.FromDateTime(time.DateTime - dayStartShift);

    public static DateOnly AsEndDateOnly(this DateTimeOffset time, TimeSpan dayStartShift) => DateOnly.FromDateTime((time.DateTime - dayStartShift).AddTicks(-1));
}
