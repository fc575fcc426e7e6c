/*
 * Builds the totals columns for a timesheet: either one period per day, week, month or year
 * between two dates, or a single grand total. Each period has a Billable column and, when asked, a
 * NotRounded column after it. Rows find their period through GetDataColumnIndex, and
 * GetTotalsHeaderNames yields labels in Columns order.
 */
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class TotalsColumnGenerator : IColumnGenerator
{
    private readonly DayOfWeek _firstDayOfWeek;
    private readonly TotalType _totalType;
    private readonly DateOnly _from;
    private readonly DateOnly _to;
    public List<TotalsColumn> Columns { get; }

    /// <summary>
    /// Gives the distinct period dates in Columns order and is recomputed on every read. With
    /// NotRounded columns, it has half as many entries as Columns.
    /// </summary>
    public List<DateOnly> DataColumns => Columns.Select(c => c.Date).Distinct().ToList();

    public int DataColumnsCount => DataColumns.Count;

    public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, bool includeNotRounded, DateOnly from, DateOnly to)
    {
        _firstDayOfWeek = firstDayOfWeek;
        _totalType = totalType;
        _from = from;
        _to = to;
        Columns = new List<TotalsColumn>();
        // Runs last because week period starts read _firstDayOfWeek.
        GenerateColumns(totalType, includeNotRounded, from, to);
    }

    public DateOnly[] DatesInRange(DateOnly from, DateOnly to)
    {
        var newFrom = DateOnlyHelper.Max(from, _from);
        var newTo = DateOnlyHelper.Min(to, _to);

        // Clamps the requested range to the generator's own from..to, and no overlap gives an
        // empty array.
        return newFrom > newTo ? [] : newFrom.Through(newTo).ToArray();
    }

    private void GenerateColumns(TotalType totalType, bool includeNotRounded, DateOnly from, DateOnly to)
    {
        if (totalType == TotalType.Total)
        {
            // Total mode uses DateOnly.MinValue as its single period key, which GetDataColumnIndex
            // looks up.
            Columns.Add(new TotalsColumn(DateOnly.MinValue, TotalsColumnType.Billable));

            if (includeNotRounded)
            {
                Columns.Add(new TotalsColumn(DateOnly.MinValue, TotalsColumnType.NotRounded));
            }

            return;
        }

        // The first period starts at or before from. A week report starting on a Wednesday, with
        // Monday as the first day, begins on the Monday before. A month report from the 15th
        // begins on the 1st.
        var start = totalType switch
        {
            TotalType.Day => from,
            TotalType.Week => from.WeekStart(_firstDayOfWeek),
            TotalType.Month => from.MonthStart(),
            TotalType.Year => from.YearStart(),
            _ => throw new ArgumentOutOfRangeException(nameof(totalType), totalType, null)
        };

        // Any period starting on or before to is included, so the last one may run past to.
        while (start <= to)
        {
            Columns.Add(new TotalsColumn(start, TotalsColumnType.Billable));

            if (includeNotRounded)
            {
                Columns.Add(new TotalsColumn(start, TotalsColumnType.NotRounded));
            }

            start = totalType switch
            {
                TotalType.Day => start.AddDays(1),
                TotalType.Week => start.AddDays(7),
                TotalType.Month => start.AddMonths(1),
                TotalType.Year => start.AddYears(1),
                _ => start
            };
        }
    }

    public int GetDataColumnIndex(DateOnly date)
    {
        // Returns the period's position in DataColumns, not in Columns, and -1 for a date outside
        // the generated periods.
        return _totalType switch
        {
            TotalType.Total => DataColumns.IndexOf(DateOnly.MinValue),
            TotalType.Day => DataColumns.IndexOf(date),
            TotalType.Week => DataColumns.IndexOf(date.WeekStart(_firstDayOfWeek)),
            TotalType.Month => DataColumns.IndexOf(date.MonthStart()),
            TotalType.Year => DataColumns.IndexOf(date.YearStart()),
            _ => throw new Exception("Column not found"),
        };
    }

    public IEnumerable<object> GetTotalsHeaderNames(Translation translation)
    {
        // Only Total passes the translated "total" label, and only Year passes true as the first
        // argument.
        return _totalType switch
        {
            TotalType.Total => Columns.Select(d => d.GetHeaderDisplay(false, translation.Mapper["timesheet.notRounded"], translation.Mapper["total"])).ToArray(),
            TotalType.Day or TotalType.Week or TotalType.Month => Columns.Select(d => d.GetHeaderDisplay(false, translation.Mapper["timesheet.notRounded"], null)).ToArray(),
            TotalType.Year => Columns.Select(d => d.GetHeaderDisplay(true, translation.Mapper["timesheet.notRounded"], null)).ToArray(),
            _ => []
        };
    }
}
