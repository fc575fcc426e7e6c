/*
 * Builds the export settings by starting from ExportDataSettings.Default and overriding the
 * date-time format, CSV delimiter, decimal separator, hour format and date format with values read
 * from one settings snapshot. Any other export defaults stay as Default defines them.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Server.DataExport;

public static class DataExportAppSettingsExtensions
{
    public static ExportDataSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        var settings = ExportDataSettings.Default with
        {
            DateTimeFormatType = snapshot.GetExportDateTimeFormat(),
            CsvDelimiter = snapshot.GetExportCsvDelimiter(),
            CustomDecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
            DisplayHourFormat = snapshot.GetDisplayHourFormat(),
            CustomSystemDateFormat = snapshot.GetDisplayDateFormat()
        };

        return settings;
    }
}
