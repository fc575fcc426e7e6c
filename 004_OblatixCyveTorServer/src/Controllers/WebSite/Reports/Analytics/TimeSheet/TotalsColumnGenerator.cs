/*
 * Builds the totals columns for a timesheet from the total type and the report's date range, and
 * maps any date to the data column that receives its time. The constructor fills Columns once.
 * DataColumns reduces the columns to distinct period dates, so the Total and NotRounded columns of
 * one period share a data index. Week periods start on the first day of week passed to the
 * constructor.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataModel;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class TotalsColumnGenerator : IColumnGenerator
{
    private readonly DayOfWeek _firstDayOfWeek;
    private readonly TotalType _totalType;
    private readonly DateOnly _from;
    private readonly DateOnly _to;
    /// <summary>
    /// Ordered by period, with each period's Total column followed by its NotRounded column when
    /// that option is on.
    /// </summary>
    public List<TotalsColumn> Columns { get; }
    /// <summary>
    /// Recomputed on each access, including every GetDataColumnIndex call; with not-rounded columns
    /// it has half as many entries as Columns.
    /// </summary>
    public List<DateOnly> DataColumns => Columns.Select(a => a.Date).Distinct().ToList();

    public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, bool includeNotRounded, DateOnly from, DateOnly to)
    {
        _firstDayOfWeek = firstDayOfWeek;
        _totalType = totalType;
        _from = from;
        _to = to;
        Columns = [];
        GenerateColumns(totalType, includeNotRounded, from, to);
    }

    public int DataColumnsCount => DataColumns.Count;

    /// <summary>
    /// Clamps the requested range to the generator's own range, and disjoint ranges give an empty
    /// array. Example: a generator range of the 1st to the 10th and a request for the 8th to the
    /// 20th yields the 8th through the 10th.
    /// </summary>
    public DateOnly[] DatesInRange(DateOnly from, DateOnly to)
    {
        var start = Shared.Time.DateOnlyHelper.Max(from, _from);
        var end = Shared.Time.DateOnlyHelper.Min(to, _to);
        if (start > end)
        {
            return [];
        }
        return start.Through(end).ToArray();
    }

    private void GenerateColumns(TotalType totalType, bool includeNotRounded, DateOnly from, DateOnly to)
    {
        // Total ignores the dates and uses a single column keyed at DateOnly.MinValue, the key
        // GetDataColumnIndex looks up for Total.
        if (totalType == TotalType.Total)
        {
            Columns.Add(new TotalsColumn(DateOnly.MinValue, TotalsColumnType.Total));
            if (includeNotRounded)
            {
                Columns.Add(new TotalsColumn(DateOnly.MinValue, TotalsColumnType.NotRounded));
            }
            return;
        }

        // The first column is aligned to the start of the period holding from, so it can precede
        // from, and stepping stops once a period start passes to. Example: Month from the 15th of
        // one month to the 10th two months later gives three month-start columns.
        var date = totalType switch
        {
            TotalType.Day => from,
            TotalType.Week => from.WeekStart(_firstDayOfWeek),
            TotalType.Month => from.MonthStart(),
            TotalType.Year => from.YearStart(),
            _ => throw new ArgumentOutOfRangeException(nameof(totalType), totalType, null)
        };
        for (; date <= to; date = totalType switch
             {
                 TotalType.Day => date.AddDays(1),
                 TotalType.Week => date.AddDays(7),
                 TotalType.Month => date.AddMonths(1),
                 TotalType.Year => date.AddYears(1),
                 _ => date
             })
        {
            Columns.Add(new TotalsColumn(date, TotalsColumnType.Total));
            if (includeNotRounded)
            {
                Columns.Add(new TotalsColumn(date, TotalsColumnType.NotRounded));
            }
        }
    }

    /// <summary>
    /// Aligns the date the same way GenerateColumns does and looks it up; a date outside the
    /// generated periods gives -1 from IndexOf, while Total returns the single column's index for
    /// any date.
    /// </summary>
    public int GetDataColumnIndex(DateOnly date)
    {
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

    /// <summary>
    /// Only Total passes the translated total label, and only Year sets GetHeaderDisplay's first
    /// flag.
    /// </summary>
    public IEnumerable<object> GetTotalsHeaderNames(Translation translation)
    {
        switch (_totalType)
        {
            case TotalType.Total:
                return Columns.Select(a => a.GetHeaderDisplay(false, translation.Mapper["timesheet.notRounded"], translation.Mapper["total"])).ToArray();
            case TotalType.Day:
            case TotalType.Week:
            case TotalType.Month:
                return Columns.Select(a => a.GetHeaderDisplay(false, translation.Mapper["timesheet.notRounded"], null)).ToArray();
            case TotalType.Year:
                return Columns.Select(a => a.GetHeaderDisplay(true, translation.Mapper["timesheet.notRounded"], null)).ToArray();
            default:
                return [];
        }
    }
}
