using System.Globalization;
using Oblatix.CyveTor.Shared.Display;

namespace Oblatix.CyveTor.Server.Timesheets;

/// <summary>
/// Formats timesheet dates with the display settings: the date in the configured date format, and
/// the time of day, when there is one, on the configured 12- or 24-hour clock.
/// </summary>
public static class CustomDateTimeFormatter
{
    public static string Format(DateTime value, string? dateFormat, DisplayHourFormat hourFormat)
    {
        var date = value.ToString(string.IsNullOrEmpty(dateFormat) ? "yyyy-MM-dd" : dateFormat, CultureInfo.InvariantCulture);
        if (value.TimeOfDay == TimeSpan.Zero)
            return date;
        var time = value.ToString(hourFormat == DisplayHourFormat.Hours12 ? "hh:mm tt" : "HH:mm", CultureInfo.InvariantCulture);
        return $"{date} {time}";
    }
}
