using System.Globalization;

namespace Oblatix.CyveTor.Shared.DataExport.Formatting;

/// <summary>
/// Formats single values for exports.
/// </summary>
public static class ExportValueFormatHelper
{
    /// <summary>
    /// Whole seconds since 1970-01-01 00:00; the value's kind is ignored, so a local time gives its
    /// local seconds.
    /// </summary>
    public static long ToUnixTimestamp(DateTime value) =>
        (long)Math.Floor((value - DateTime.UnixEpoch).TotalSeconds);

    public static long ToUnixTimestamp(DateTimeOffset value) => value.ToUnixTimeSeconds();

    /// <summary>
    /// A date as the Unix time of its midnight.
    /// </summary>
    public static long ToUnixTimestamp(DateOnly value) => ToUnixTimestamp(value.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// A cell as text: dates by the export date format, numbers with the export decimal separator.
    /// </summary>
    public static string FormatCell(object? value, ExportDataSettings settings)
    {
        switch (value)
        {
            case null:
                return string.Empty;
            case string s:
                return s;
            case DateTime d:
                return FormatDateTime(d, settings);
            case DateTimeOffset d:
                return FormatDateTime(d.DateTime, settings);
            case DateOnly d:
                return FormatDateTime(d.ToDateTime(TimeOnly.MinValue), settings);
            case double or float or decimal:
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                    .Replace(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator, settings.GetDecimalSeparator());
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            case System.Text.Json.JsonElement e:
                return e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? string.Empty : e.ToString();
            default:
                return value.ToString() ?? string.Empty;
        }
    }

    public static string FormatDateTime(DateTime value, ExportDataSettings settings) => settings.DateTimeFormatType switch
    {
        ExportDateTimeFormat.UnixTimestamp => ToUnixTimestamp(value).ToString(CultureInfo.InvariantCulture),
        ExportDateTimeFormat.Custom when !string.IsNullOrEmpty(settings.CustomSystemDateFormat) =>
            value.TimeOfDay == TimeSpan.Zero
                ? value.ToString(settings.CustomSystemDateFormat, CultureInfo.InvariantCulture)
                : value.ToString(settings.CustomSystemDateFormat + " HH:mm:ss", CultureInfo.InvariantCulture),
        _ => value.TimeOfDay == TimeSpan.Zero
            ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
    };
}
