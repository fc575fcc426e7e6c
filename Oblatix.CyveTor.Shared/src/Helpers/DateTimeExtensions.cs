using System.Globalization;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class DateTimeExtensions
{
    public static DateOnly ToDateOnly(this DateTime value) => DateOnly.FromDateTime(value);

    /// <summary>The date of the offset time as it reads (not converted to UTC).</summary>
    public static DateOnly ToDateOnly(this DateTimeOffset value) => DateOnly.FromDateTime(value.DateTime);

    /// <summary>Midnight of the first day of the month, with the same Kind.</summary>
    public static DateTime GetMonthFirstDate(this DateTime value) => new(value.Year, value.Month, 1, 0, 0, 0, value.Kind);

    /// <summary>Midnight of the first day of the month, in the same offset.</summary>
    public static DateTimeOffset GetMonthFirstDate(this DateTimeOffset value) => new(value.Year, value.Month, 1, 0, 0, 0, value.Offset);

    /// <summary>ISO 8601 round-trip form, e.g. 2024-05-01T10:20:30.0000000Z.</summary>
    public static string FormatIso8601(this DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);

    public static string FormatIso8601(this DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
}
