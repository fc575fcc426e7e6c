using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// How <see cref="TimeSpanFormatting.ToTimeSpanString"/> writes a duration.
/// </summary>
/// <param name="DecimalSeparator">The decimal separator of decimal hours.</param>
/// <param name="Format">The format; the default is hours and minutes ("7:30").</param>
/// <param name="DatetimeSeparator">The separator between hours, minutes and seconds; null for ":".</param>
/// <param name="HideSeconds">Leaves the seconds out of the formats that show them.</param>
/// <param name="HideWhenZeroHours">Leaves the hours out of a duration ("30m") when they are zero.</param>
/// <param name="IsAlwaysPositive">Writes a negative duration without its minus sign.</param>
/// <param name="IsAlwaysNegative">Keeps the minus sign of a negative duration even with IsAlwaysPositive.</param>
/// <param name="HourAbbreviation">Written after decimal hours ("7.5h"); null for nothing.</param>
public record FormatTimeSpanOptions(
    string DecimalSeparator,
    TimeSpanFormat Format = TimeSpanFormat.HoursMinutes,
    string? DatetimeSeparator = null,
    bool HideSeconds = false,
    bool HideWhenZeroHours = false,
    bool IsAlwaysPositive = false,
    bool IsAlwaysNegative = false,
    string? HourAbbreviation = null);
