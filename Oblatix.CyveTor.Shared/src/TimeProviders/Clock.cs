namespace Oblatix.CyveTor.Shared.TimeProviders;

/// <summary>
/// The program's clock. Each member is a replaceable function (tests may set them to a fixed
/// time); by default they read the machine clock from <see cref="System"/>.
/// The <see cref="global::System.TimeProvider"/> registered by
/// <see cref="ClockTimeProviderServiceCollectionExtensions.AddClockTimeProvider"/> reads this clock.
/// </summary>
public static class Clock
{
    /// <summary>The current time in UTC.</summary>
    public static Func<DateTime> DateTimeUtcNow = () => global::System.DateTime.UtcNow;

    /// <summary>The current time, as an offset time (UTC).</summary>
    public static Func<DateTimeOffset> Now = () => new DateTimeOffset(DateTimeUtcNow(), TimeSpan.Zero);

    /// <summary>Today's date in the server's time zone.</summary>
    public static Func<DateOnly> Today = () =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTimeUtcNow(), TimeZone()));

    /// <summary>The server's time zone.</summary>
    public static Func<TimeZoneInfo> TimeZone = () => System.TimeZone();

    /// <summary>The machine clock and time zone.</summary>
    public static class System
    {
        public static Func<DateTime> DateTimeUtcNow = () => global::System.DateTime.UtcNow;
        public static Func<DateTime> DateTimeNow = () => global::System.DateTime.Now;
        public static Func<DateTime> DateTimeToday = () => global::System.DateTime.Today;
        public static Func<DateTimeOffset> Now = () => DateTimeOffset.Now;
        public static Func<TimeZoneInfo> TimeZone = () => TimeZoneInfo.Local;
    }
}
