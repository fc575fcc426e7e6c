using System.Globalization;

namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// One totals column of a timesheet: the first day of its period (DateOnly.MinValue for the
/// whole-range total) and whether it holds rounded or unrounded time.
/// </summary>
public record TotalsColumn(DateOnly Date, TotalsColumnType Type)
{
    /// <summary>
    /// The column's header: the total text for the whole-range column, else the date (only the
    /// year with yearOnly), followed by "(not rounded)" for an unrounded column.
    /// </summary>
    public string GetHeaderDisplay(bool yearOnly, string notRoundedText, string? totalText)
    {
        var name = Date == DateOnly.MinValue
            ? totalText ?? string.Empty
            : yearOnly
                ? Date.Year.ToString(CultureInfo.InvariantCulture)
                : Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        return Type == TotalsColumnType.NotRounded
            ? (name.Length == 0 ? notRoundedText : $"{name} ({notRoundedText})")
            : name;
    }
}
