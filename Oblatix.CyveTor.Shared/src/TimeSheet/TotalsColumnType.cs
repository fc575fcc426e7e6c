namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// Kind of a totals column: the (rounded) time, or the time before rounding.
/// </summary>
public enum TotalsColumnType
{
    Billable,
    NotRounded,
    Total,
}
