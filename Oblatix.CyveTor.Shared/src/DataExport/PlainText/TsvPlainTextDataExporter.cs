using System.Text;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Shared.DataExport.PlainText;

/// <summary>
/// Writes a table as tab-separated text (for the clipboard): one line per row, tabs and line
/// breaks inside cells replaced by spaces.
/// </summary>
public static class TsvPlainTextDataExporter
{
    public static string Format(IEnumerable<object?[]>? table, ExportDataSettings settings)
    {
        var sb = new StringBuilder();
        foreach (var row in table ?? [])
        {
            sb.AppendJoin('\t', row.Select(c => ExportValueFormatHelper.FormatCell(c, settings)
                .Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ')));
            sb.Append("\r\n");
        }

        return sb.ToString();
    }
}
