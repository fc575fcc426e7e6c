namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// The totals columns of a timesheet. Off (also NoTotal) gives none; Total (also Range) one for the
/// whole range; the others one per day, week, month or year.
/// </summary>
public enum TotalType
{
    Off = 0,
    Total = 1,
    Day = 2,
    Week = 3,
    Month = 4,
    Year = 5,

    NoTotal = Off,
    Range = Total,
}
