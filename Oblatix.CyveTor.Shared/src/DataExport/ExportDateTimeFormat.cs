namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// How dates and times are written in exports: ISO 8601 text, seconds since 1970-01-01, or the
/// display date format of the settings (Custom).
/// </summary>
public enum ExportDateTimeFormat
{
    ISO8601,
    UnixTimestamp,
    Custom,
}
