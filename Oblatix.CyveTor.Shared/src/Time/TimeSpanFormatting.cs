using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Time;

public static class TimeSpanFormatting
{
    /// <summary>
    /// The duration as text in the given format: "7:30" (hours and minutes), "7.5" (decimal
    /// hours), "7:30:15", "+7:30" (with sign), "07:30" (clock time), "7h 30m" (duration),
    /// "07:30:15" (classic) or "1.07:30:15" (classic with days).
    /// </summary>
    public static string ToTimeSpanString(this TimeSpanSeconds time, FormatTimeSpanOptions options)
    {
        var seconds = time.TotalSeconds;
        var negative = seconds < 0;
        var abs = Math.Abs(seconds);
        var hours = abs / 3600;
        var minutes = abs / 60 % 60;
        var secs = abs % 60;
        var separator = options.DatetimeSeparator ?? ":";
        var culture = CultureInfo.InvariantCulture;

        string text;
        switch (options.Format)
        {
            case TimeSpanFormat.DecimalHours:
                text = Math.Round(abs / 3600m, 2).ToString("0.##", culture)
                           .Replace(culture.NumberFormat.NumberDecimalSeparator, options.DecimalSeparator)
                       + (options.HourAbbreviation ?? "");
                break;
            case TimeSpanFormat.HourMinuteSecond:
                text = options.HideSeconds
                    ? $"{hours}{separator}{minutes:00}"
                    : $"{hours}{separator}{minutes:00}{separator}{secs:00}";
                break;
            case TimeSpanFormat.HoursMinutesSign:
                text = $"{hours}{separator}{minutes:00}";
                if (seconds != 0 && !(negative && options.IsAlwaysPositive && !options.IsAlwaysNegative))
                {
                    return (negative ? "-" : "+") + text;
                }

                return text;
            case TimeSpanFormat.Time:
                text = $"{hours % 24:00}{separator}{minutes:00}";
                break;
            case TimeSpanFormat.Duration:
                text = hours == 0 && options.HideWhenZeroHours
                    ? $"{minutes}m"
                    : $"{hours}h {minutes}m";
                if (!options.HideSeconds && secs != 0)
                {
                    text += $" {secs}s";
                }

                break;
            case TimeSpanFormat.Classic:
                text = options.HideSeconds
                    ? $"{hours:00}{separator}{minutes:00}"
                    : $"{hours:00}{separator}{minutes:00}{separator}{secs:00}";
                break;
            case TimeSpanFormat.DaysClassic:
                var days = hours / 24;
                var clock = options.HideSeconds
                    ? $"{hours % 24:00}{separator}{minutes:00}"
                    : $"{hours % 24:00}{separator}{minutes:00}{separator}{secs:00}";
                text = days > 0 ? $"{days}.{clock}" : clock;
                break;
            default:
                text = $"{hours}{separator}{minutes:00}";
                break;
        }

        var showMinus = negative && (!options.IsAlwaysPositive || options.IsAlwaysNegative);
        return showMinus ? "-" + text : text;
    }

    public static string ToTimeSpanString(this TimeSpanMinutes time, FormatTimeSpanOptions options) =>
        new TimeSpanSeconds(time.TotalSeconds).ToTimeSpanString(options);
}
