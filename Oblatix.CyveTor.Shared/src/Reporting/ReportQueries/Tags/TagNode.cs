namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// One row of a timesheet or tag report: its values in the group-by columns and its time per
/// totals column, before and after rounding. The totals node holds the sums of all rows.
/// </summary>
public class TagNode
{
    private readonly List<(DateTimeOffset Time, string Notes)> _notes = new();

    public TagNode(object[] values, int columnCount, bool isTotalsNode = false)
    {
        Values = values;
        PartialTotals = new int[columnCount];
        RoundedPartialTotals = new int[columnCount];
        IsTotalsNode = isTotalsNode;
    }

    /// <summary>The values of the group-by columns (empty strings where a level has no value).</summary>
    public object[] Values { get; }

    public bool IsTotalsNode { get; }

    /// <summary>Seconds per totals column, before rounding.</summary>
    public int[] PartialTotals { get; }

    /// <summary>Seconds per totals column, after rounding.</summary>
    public int[] RoundedPartialTotals { get; }

    public int Total => PartialTotals.Sum();

    public int RoundedTotal => RoundedPartialTotals.Sum();

    public DateTimeOffset? FirstOccurrence { get; private set; }

    public DateTimeOffset? LastOccurrence { get; private set; }

    public IReadOnlyList<(DateTimeOffset Time, string Notes)> Notes => _notes;

    public void AddTime(int columnIndex, int seconds, DateTimeOffset start, DateTimeOffset end)
    {
        if (columnIndex >= 0 && columnIndex < PartialTotals.Length)
            PartialTotals[columnIndex] += seconds;

        if (FirstOccurrence == null || start < FirstOccurrence)
            FirstOccurrence = start;
        if (LastOccurrence == null || end > LastOccurrence)
            LastOccurrence = end;
    }

    public void AddNotes(DateTimeOffset time, string? notes)
    {
        if (!string.IsNullOrWhiteSpace(notes))
            _notes.Add((time, notes.Trim()));
    }

    /// <summary>
    /// The distinct notes of activities that start in [from, to); a null bound is open.
    /// </summary>
    public IEnumerable<string> GetDistinctCommentsInRange(DateTime? from, DateTime? to) =>
        _notes
            .Where(n => (from == null || n.Time.DateTime >= from) && (to == null || n.Time.DateTime < to))
            .OrderBy(n => n.Time)
            .Select(n => n.Notes)
            .Distinct();

    public IEnumerable<string> GetDistinctComments() => GetDistinctCommentsInRange(null, null);

    /// <summary>
    /// The row's name: its non-empty column values joined with ", ". When columnNames are given,
    /// each value is prefixed with its column name.
    /// </summary>
    public static string GetDisplayName(TagNode node, List<string>? columnNames)
    {
        var parts = node.Values
            .Select((v, i) => (Value: FormatValue(v), Index: i))
            .Where(p => p.Value.Length > 0)
            .Select(p => columnNames != null && p.Index < columnNames.Count ? $"{columnNames[p.Index]}: {p.Value}" : p.Value);
        return string.Join(", ", parts);
    }

    private static string FormatValue(object? value) => value switch
    {
        null => string.Empty,
        DateOnly d => d.ToString("yyyy-MM-dd"),
        DateTime d => d.ToString("yyyy-MM-dd"),
        _ => value.ToString() ?? string.Empty,
    };
}
