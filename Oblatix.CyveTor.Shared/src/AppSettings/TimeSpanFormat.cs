namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// How a time span is shown. Several names stand for the same format (the callers use both), so
/// a switch must use one name a value.
/// </summary>
public enum TimeSpanFormat
{
    /// <summary>Hours and minutes, "7:30".</summary>
    HoursMinutes = 0,
    HourMinute = HoursMinutes,
    HourFormat = HoursMinutes,
    FormattableString = HoursMinutes,

    /// <summary>Decimal hours, "7.5".</summary>
    DecimalHours = 1,
    Decimal = DecimalHours,
    DecimalHourFormat = DecimalHours,
    HourMinuteFormat = DecimalHours,
    TimeUnitSuffix = DecimalHours,

    /// <summary>Hours, minutes and seconds, "7:30:15".</summary>
    HourMinuteSecond = 2,

    /// <summary>Hours and minutes with a sign, "+0:30" or "-1:05".</summary>
    HoursMinutesSign = 3,

    /// <summary>A clock time, "07:30".</summary>
    Time = 4,

    /// <summary>A duration with units, "7h 30m".</summary>
    Duration = 5,

    /// <summary>Two-digit hours, minutes and seconds, "07:30:15".</summary>
    Classic = 6,

    /// <summary>Days, then hours, minutes and seconds, "1.07:30:15".</summary>
    DaysClassic = 7,
}
