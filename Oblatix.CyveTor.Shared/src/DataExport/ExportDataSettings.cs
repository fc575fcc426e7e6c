using System.Globalization;
using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// Settings of a data export: date format, CSV delimiter, decimal separator and display formats.
/// Null values fall back to the invariant culture's.
/// </summary>
public record ExportDataSettings
{
    public static readonly ExportDataSettings Default = new();

    public ExportDateTimeFormat DateTimeFormatType { get; init; } = ExportDateTimeFormat.ISO8601;

    public string? CsvDelimiter { get; init; } = ",";

    public string? CustomDecimalSeparator { get; init; }

    public DisplayHourFormat? DisplayHourFormat { get; init; }

    public string? CustomSystemDateFormat { get; init; }

    public string GetCsvDelimiter() => string.IsNullOrEmpty(CsvDelimiter) ? "," : CsvDelimiter;

    public string GetDecimalSeparator() =>
        string.IsNullOrEmpty(CustomDecimalSeparator) ? CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator : CustomDecimalSeparator;
}
