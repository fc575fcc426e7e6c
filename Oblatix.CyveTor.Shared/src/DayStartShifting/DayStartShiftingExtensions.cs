namespace Oblatix.CyveTor.Shared.DayStartShifting;

public static class DayStartShiftingExtensions
{
    /// <summary>The moment the (shifted) day starts: midnight of the date plus the shift.</summary>
    public static DateTime StartDateTime(this DateOnly date, TimeSpan dayStartShift = default) =>
        date.ToDateTime(TimeOnly.MinValue).Add(dayStartShift);

    /// <summary>The moment the (shifted) day ends: the start of the next day.</summary>
    public static DateTime EndDateTime(this DateOnly date, TimeSpan dayStartShift = default) =>
        date.AddDays(1).StartDateTime(dayStartShift);
}
