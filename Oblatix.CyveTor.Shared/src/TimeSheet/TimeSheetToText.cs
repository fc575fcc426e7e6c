using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.Tags;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// Turns timesheet rows into tables: a header row, then one row per timesheet row with its
/// group-by values, its time per totals column (rounded, and unrounded when asked), the first and
/// last occurrence and the notes.
/// </summary>
public static class TimeSheetToText
{
    /// <summary>
    /// The table for display, every time cell formatted as text.
    /// </summary>
    public static object[][] GetText(
        IReadOnlyList<TagNode> root,
        string[] columnNames,
        IEnumerable<object> totalsHeaderNames,
        bool includeTotals,
        bool includeFirstLastOccurrenceFields,
        bool includeNotes,
        bool includeNotRounded,
        string? decimalSeparator,
        CultureInfo? excelDecimalSeparatorCulture,
        Func<DateTime, string> formatDate,
        TimeSpanFormat timeSpanFormat,
        bool noEmbedding,
        string firstOccurrenceString,
        string lastOccurrenceString,
        string notes,
        string total)
    {
        return Build(root, columnNames, totalsHeaderNames, includeTotals, includeFirstLastOccurrenceFields, includeNotes,
                includeNotRounded, false, total,
                seconds => FormatTime(seconds, timeSpanFormat, decimalSeparator),
                d => formatDate(d), firstOccurrenceString, lastOccurrenceString, notes,
                n => string.Join("; ", n))
            .ToArray();
    }

    /// <summary>
    /// The table for a file export. Time cells are decimal hours (numbers) when the format is
    /// decimal hours, else text; the notes cell holds the array of distinct notes.
    /// </summary>
    public static object[][] GetExportData(
        IReadOnlyList<TagNode> nodes,
        string[] columnNames,
        IEnumerable<object> totalsHeaderNames,
        bool emptyColumnsIfColumnIsZero,
        bool includeFirstLastOccurence,
        bool includeNotes,
        bool includeNotRounded,
        string? decimalSeparator,
        CultureInfo? culture,
        TimeSpanFormat format,
        string firstOccurrenceText,
        string lastOccurrenceText,
        string notesText,
        string totalText,
        string notRoundedText)
    {
        return Build(nodes, columnNames, totalsHeaderNames, true, includeFirstLastOccurence, includeNotes,
                includeNotRounded, emptyColumnsIfColumnIsZero, totalText,
                seconds => format == TimeSpanFormat.DecimalHours
                    ? Math.Round(seconds / 3600m, 2)
                    : FormatTime(seconds, format, decimalSeparator),
                d => d, firstOccurrenceText, lastOccurrenceText, notesText,
                n => n.ToArray())
            .ToArray();
    }

    /// <summary>
    /// The table for the clipboard: like GetText, with zero cells left empty when totals are on.
    /// </summary>
    public static object[][] GetClipboardText(
        IReadOnlyList<TagNode> nodes,
        string[] columnNames,
        IEnumerable<object> totalsHeaderNames,
        bool includeTotals,
        bool includeFirstLastOccurrence,
        bool includeNotes,
        bool includeNotRounded,
        string? decimalSeparator,
        CultureInfo? culture,
        TimeSpanFormat timeSpanFormat,
        int[] hiddenColumnIndexes,
        bool noEmbedding,
        string firstOccurrenceText,
        string lastOccurrenceText,
        string notesText,
        string totalText,
        string notRoundedText)
    {
        var rows = Build(nodes, columnNames, totalsHeaderNames, includeTotals, includeFirstLastOccurrence, includeNotes,
            includeNotRounded, includeTotals, totalText,
            seconds => FormatTime(seconds, timeSpanFormat, decimalSeparator),
            d => d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), firstOccurrenceText, lastOccurrenceText,
            notesText, n => string.Join("; ", n));

        return rows
            .Select(r => r.Where((_, i) => !hiddenColumnIndexes.Contains(i)).ToArray())
            .ToArray();
    }

    private static List<object[]> Build(
        IReadOnlyList<TagNode> nodes,
        string[] columnNames,
        IEnumerable<object> totalsHeaderNames,
        bool includeTotals,
        bool includeFirstLast,
        bool includeNotes,
        bool includeNotRounded,
        bool emptyIfZero,
        string totalText,
        Func<int, object> formatTime,
        Func<DateTime, object> formatDate,
        string firstText,
        string lastText,
        string notesText,
        Func<IEnumerable<string>, object> formatNotes)
    {
        var header = new List<object>(columnNames);
        if (includeTotals)
            header.AddRange(totalsHeaderNames);
        else
            header.Add(totalText);
        if (includeFirstLast)
        {
            header.Add(firstText);
            header.Add(lastText);
        }
        if (includeNotes)
            header.Add(notesText);

        var rows = new List<object[]> { header.ToArray() };
        foreach (var node in nodes)
        {
            var row = new List<object>();
            for (var i = 0; i < columnNames.Length; i++)
            {
                var value = i < node.Values.Length ? node.Values[i] : string.Empty;
                row.Add(value switch
                {
                    DateOnly d => formatDate(d.ToDateTime(TimeOnly.MinValue)),
                    DateTime d => formatDate(d),
                    null => string.Empty,
                    _ => value,
                });
            }

            if (includeTotals)
            {
                for (var c = 0; c < node.RoundedPartialTotals.Length; c++)
                {
                    row.Add(Cell(node.RoundedPartialTotals[c]));
                    if (includeNotRounded)
                        row.Add(Cell(node.PartialTotals[c]));
                }
            }
            else
            {
                row.Add(formatTime(node.RoundedTotal));
            }

            if (includeFirstLast)
            {
                row.Add(node.FirstOccurrence != null ? formatDate(node.FirstOccurrence.Value.DateTime) : string.Empty);
                row.Add(node.LastOccurrence != null ? formatDate(node.LastOccurrence.Value.DateTime) : string.Empty);
            }

            if (includeNotes)
                row.Add(node.IsTotalsNode ? formatNotes([]) : formatNotes(node.GetDistinctComments()));

            rows.Add(row.ToArray());
        }

        return rows;

        object Cell(int seconds) => emptyIfZero && seconds == 0 ? string.Empty : formatTime(seconds);
    }

    /// <summary>
    /// Decimal hours with two decimals and the given separator (5400 s gives "1.50"), or hours and
    /// minutes ("1:30") for the other formats.
    /// </summary>
    public static string FormatTime(int seconds, TimeSpanFormat format, string? decimalSeparator)
    {
        if (format == TimeSpanFormat.DecimalHours)
        {
            var text = (seconds / 3600m).ToString("F2", CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(decimalSeparator) ? text : text.Replace(".", decimalSeparator);
        }

        var sign = seconds < 0 ? "-" : string.Empty;
        var abs = Math.Abs(seconds);
        return $"{sign}{abs / 3600}:{abs % 3600 / 60:00}";
    }
}
