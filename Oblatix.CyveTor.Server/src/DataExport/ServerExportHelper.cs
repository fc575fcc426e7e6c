/*
 * Turns nullable times of day, durations and dates into export text, returning an empty string for
 * every null input. Second counts and hour counts are first converted to TimeSpanSeconds, so they
 * share one duration formatter. DateTime values are cut down to their date and share the date
 * formatter.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;
using System;
using System.Globalization;
using Oblatix.CyveTor.Shared.DataExport.Formatting;

namespace Oblatix.CyveTor.Server.DataExport
{
    public static class ServerExportHelper
    {
        public static string GetTimeOfDayString(int? value, DisplayHourFormat format)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // The value must lie between 0 and 86399 seconds, which is the range
            // TimeOnly.FromTimeSpan accepts.
            var d = TimeOnly.FromTimeSpan(TimeSpanSeconds.FromSeconds(value.Value));
            // "R" writes HH:mm:ss. For example, 49500 seconds gives "13:45:00" in 24-hour format
            // and "01:45:00 PM" otherwise.
            return d.ToString(format == DisplayHourFormat.HH24 ? "R" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
        }

        public static string GetTimespanString(int? seconds, TimeSpanFormat format, string decimalSeparator)
        {
            var timespanSeconds = seconds != null ? TimeSpanSeconds.FromSeconds(seconds.Value) : default(TimeSpanSeconds?);
            return GetTimespanString(timespanSeconds, format, decimalSeparator);
        }

        /// <summary>
        /// The hour count goes through double before conversion, so 1.25 hours becomes 4500
        /// seconds.
        /// </summary>
        public static string GetTimespanFromHoursToString(decimal? value, TimeSpanFormat format, string decimalSeparator)
        {
            var timespanSeconds = value != null ? TimeSpanSeconds.FromHours((double)value) : default(TimeSpanSeconds?);
            return GetTimespanString(timespanSeconds, format, decimalSeparator);
        }

        public static string GetTimespanString(TimeSpanSeconds? time, TimeSpanFormat format, string decimalSeparator)
        {
            if (time == null)
            {
                return string.Empty;
            }

            if (format != TimeSpanFormat.DecimalHours)
            {
                // "hh" is the hours component, so days are dropped: 25 hours prints as 01:00. The
                // format has no sign, so a negative time gets its minus in front.
                return (time.Value < TimeSpanSeconds.Zero ? "-" : "") + ((TimeSpan)time.Value).ToString("hh\\:mm");
            }

            // "F" gives two decimals, which are then given the caller's separator. For example,
            // 5400 seconds is 1.5 hours, which prints as "1.50" and becomes "1,50h" when the
            // separator is ",".
            var result = time.Value.TotalHours.ToString("F", CultureInfo.InvariantCulture);
            return result.Replace(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator, decimalSeparator) + "h";
        }

        public static string GetDateString(DateTime? value, ExportDateTimeFormat format, string displayFormat = null)
        {
            // Only the Year, Month and Day of the value are kept, with no time zone conversion, so
            // the time of day is dropped.
            var valueDate = value == null ? default(DateOnly?) : new(value.Value.Year, value.Value.Month, value.Value.Day);
            return GetDateOnlyString(valueDate, format, displayFormat);
        }

        public static string GetDateOnlyString(DateOnly? value, ExportDateTimeFormat format,
            string displayFormat = null)
        {
            if (value is null)
            {
                return string.Empty;
            }

            switch (format)
            {
                case ExportDateTimeFormat.ISO8601:
                {
                    // For a DateOnly, "O" writes yyyy-MM-dd.
                    return value.Value.ToString("O", CultureInfo.InvariantCulture);
                }

                case ExportDateTimeFormat.Custom:
                {
                    if (displayFormat != null)
                    {
                        return value.Value.ToString(displayFormat, CultureInfo.InvariantCulture);
                    }

                    // A Custom format with no display format leaves the switch and ends in the
                    // same exception as an unknown format.
                    break;
                }

                case ExportDateTimeFormat.UnixTimestamp:
                {
                    return ExportValueFormatHelper.ToUnixTimestamp(value.Value).ToString(CultureInfo.InvariantCulture);
                }
            }

            throw new ArgumentOutOfRangeException(nameof(format), format, null);
        }
    }
}
