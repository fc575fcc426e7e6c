namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// The totals columns of a timesheet: how many periods there are and which period a day falls in.
/// </summary>
public interface IColumnGenerator
{
    int DataColumnsCount { get; }

    /// <summary>The index of the period holding the date, or -1 when it is outside them all.</summary>
    int GetDataColumnIndex(DateOnly date);
}
