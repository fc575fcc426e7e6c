namespace Oblatix.CyveTor.Shared.TimeProviders;

/// <summary>A <see cref="TimeProvider"/> that reads <see cref="Clock"/>.</summary>
public sealed class ClockTimeProvider : TimeProvider
{
    public static readonly ClockTimeProvider Instance = new();

    public override DateTimeOffset GetUtcNow() => new(DateTime.SpecifyKind(Clock.DateTimeUtcNow(), DateTimeKind.Utc));

    public override TimeZoneInfo LocalTimeZone => Clock.TimeZone();
}
