namespace Oblatix.CyveTor.Server;

public static class JsonHelper
{
    // Old JSON parsing (e.g. TypeScript Date constructor) for some reason expects a number.
    // This helper will help us to continue returning the value as a number, until we figure out all the places this number is used.
    public static long ToJsonDateTime(DateTimeOffset dateTime)
    {
        return (long)new TimeSpan(dateTime.DateTime.Ticks - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).Ticks).TotalMilliseconds;
    }

    /// <summary>
    /// The result has DateTimeKind.Unspecified.
    /// </summary>
    public static DateTime FromJsonDateTime(long milliSeconds)
    {
        var dt = new DateTime(1970, 1, 1, 0, 0, 0);
        return dt + TimeSpan.FromMilliseconds(milliSeconds);
    }

    /// <summary>
    /// Treats the milliseconds as UTC and then shifts to the offset. For example, 0 with 60 gives
    /// 1970-01-01 01:00 +01:00.
    /// </summary>
    public static DateTimeOffset FromJsonDateTime(long milliSecondsUtc, long offsetMinutes)
    {
        var dt = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        return (dt + TimeSpan.FromMilliseconds(milliSecondsUtc)).ToOffset(TimeSpan.FromMinutes(offsetMinutes));
    }
}
