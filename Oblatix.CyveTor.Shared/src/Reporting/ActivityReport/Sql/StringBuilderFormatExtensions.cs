using System.Globalization;
using System.Text;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

public static class StringBuilderFormatExtensions
{
    /// <summary>
    /// Appends the format filled with the arguments (invariant culture), then a line break.
    /// </summary>
    public static StringBuilder AppendLine(this StringBuilder builder, string format, params object?[] args) =>
        builder.AppendFormat(CultureInfo.InvariantCulture, format, args).AppendLine();
}
