using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// Builds the rows of a timesheet: activities with the same values in the group-by columns form
/// one row, whose time is summed per totals column (the day, week, month or year the activity's
/// shifted start falls in).
/// </summary>
public class TimeSheetTreeBuilder
{
    private readonly IColumnOption[] _columns;
    private readonly bool _includeFirstLastOccurence;
    private readonly bool _includeNotes;
    private readonly IColumnGenerator _totalsColumnGenerator;
    private readonly DayStartShift _dayStartShift;
    private readonly Func<TimeSheetActivity, DateTime, int>? _elapsedSecondsForDate;
    private readonly int[] _levels;
    private readonly Dictionary<string, (object[][] Values, TagNode Node)> _rows = new();
    private TimeSheetRounding _rounding;

    public TimeSheetTreeBuilder(
        IEnumerable<IColumnOption> groupByOrdered,
        bool includeFirstLastOccurence,
        bool includeNotes,
        IColumnGenerator totalsColumnGenerator,
        DayStartShift dayStartShift,
        Func<TimeSheetActivity, DateTime, int>? elapsedSecondsForDateAsyncFunc = null)
    {
        _columns = groupByOrdered.ToArray();
        _includeFirstLastOccurence = includeFirstLastOccurence;
        _includeNotes = includeNotes;
        _totalsColumnGenerator = totalsColumnGenerator;
        _dayStartShift = dayStartShift;
        _elapsedSecondsForDate = elapsedSecondsForDateAsyncFunc;
        _levels = _columns.Select(c => c.MultipleColumns ? 0 : 1).ToArray();
    }

    public void AddActivity(TimeSheetActivity activity)
    {
        var values = _columns.Select(c => c.Rows(activity).Select(v => v ?? string.Empty).ToArray()).ToArray();
        for (var i = 0; i < values.Length; i++)
        {
            if (_columns[i].MultipleColumns)
                _levels[i] = Math.Max(_levels[i], values[i].Length);
        }

        var key = string.Join("\u001f", values.Select(v => string.Join("\u001e", v.Select(Convert.ToString))));
        if (!_rows.TryGetValue(key, out var row))
        {
            row = (values, new TagNode([], _totalsColumnGenerator.DataColumnsCount));
            _rows.Add(key, row);
        }

        var shifted = activity.StartTime.Subtract(TimeSpan.FromHours(_dayStartShift.Hours));
        var date = DateOnly.FromDateTime(shifted.DateTime);
        var seconds = _elapsedSecondsForDate?.Invoke(activity, date.ToDateTime(TimeOnly.MinValue))
                      ?? (int)Math.Round((activity.EndTime - activity.StartTime).TotalSeconds);

        row.Node.AddTime(_totalsColumnGenerator.GetDataColumnIndex(date), seconds, activity.StartTime, activity.EndTime);
        // Notes are kept even when the notes column is off: shared reports read them per period.
        row.Node.AddNotes(activity.StartTime, activity.Notes);
    }

    /// <summary>
    /// Rounds every cell of every row with the given rounding; the totals row sums the rounded
    /// cells.
    /// </summary>
    public void UpdateRoundedTotals(TimeSheetRounding rounding)
    {
        _rounding = rounding;
        foreach (var (_, node) in _rows.Values)
        {
            for (var i = 0; i < node.PartialTotals.Length; i++)
                node.RoundedPartialTotals[i] = rounding.Round(node.PartialTotals[i]);
        }
    }

    /// <summary>
    /// The header names of the group-by columns; a multi-level column has one per level seen.
    /// </summary>
    public string[] GetColumnNames() =>
        _columns.SelectMany((c, i) => c.MultipleColumns
                ? Enumerable.Range(1, Math.Max(1, _levels[i])).Select(level => c.GetIndexName(level))
                : [c.GetIndexName(1)])
            .ToArray();

    /// <summary>
    /// The rows, ordered by their column values, followed by the totals row. Empty when no
    /// activity was added.
    /// </summary>
    public List<TagNode> GetTreeList(bool forPdf, bool prerender, ITranslation translation)
    {
        var columnCount = _totalsColumnGenerator.DataColumnsCount;
        var rows = _rows.Values
            .Select(r => (Cells: Flatten(r.Values), r.Node))
            .OrderBy(r => r.Cells, CellsComparer.Instance)
            .ToList();

        var result = new List<TagNode>();
        if (rows.Count == 0)
            return result;

        var totals = new TagNode([translation.Translate("total")], columnCount, isTotalsNode: true);
        foreach (var (cells, node) in rows)
        {
            var copy = new TagNode(cells, columnCount);
            for (var i = 0; i < columnCount; i++)
            {
                copy.PartialTotals[i] = node.PartialTotals[i];
                copy.RoundedPartialTotals[i] = _rounding.Enabled ? node.RoundedPartialTotals[i] : node.PartialTotals[i];
                totals.PartialTotals[i] += copy.PartialTotals[i];
                totals.RoundedPartialTotals[i] += copy.RoundedPartialTotals[i];
            }

            if (node.FirstOccurrence != null)
            {
                copy.AddTime(-1, 0, node.FirstOccurrence.Value, node.LastOccurrence!.Value);
                totals.AddTime(-1, 0, node.FirstOccurrence.Value, node.LastOccurrence!.Value);
            }

            foreach (var (time, notes) in node.Notes)
                copy.AddNotes(time, notes);

            result.Add(copy);
        }

        result.Add(totals);
        return result;
    }

    private object[] Flatten(object[][] values)
    {
        var cells = new List<object>();
        for (var i = 0; i < values.Length; i++)
        {
            var count = _columns[i].MultipleColumns ? Math.Max(1, _levels[i]) : 1;
            for (var level = 0; level < count; level++)
                cells.Add(level < values[i].Length ? values[i][level] : string.Empty);
        }

        return cells.ToArray();
    }

    private sealed class CellsComparer : IComparer<object[]>
    {
        public static readonly CellsComparer Instance = new();

        public int Compare(object[]? x, object[]? y)
        {
            for (var i = 0; i < Math.Min(x!.Length, y!.Length); i++)
            {
                var result = x[i] is IComparable a && y[i] != null && a.GetType() == y[i].GetType()
                    ? a.CompareTo(y[i])
                    : string.Compare(Convert.ToString(x[i]), Convert.ToString(y[i]), StringComparison.CurrentCultureIgnoreCase);
                if (result != 0)
                    return result;
            }

            return x.Length.CompareTo(y.Length);
        }
    }
}
