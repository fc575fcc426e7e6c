namespace Oblatix.CyveTor.Shared.TimeProviders;

public static class ClockDateTimeExtensions
{
    /// <summary>A UTC time as the time of the clock's time zone (the server's, unless the clock says otherwise).</summary>
    public static DateTime ToClockLocalTime(this DateTime utcTime) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), Clock.TimeZone());
}
