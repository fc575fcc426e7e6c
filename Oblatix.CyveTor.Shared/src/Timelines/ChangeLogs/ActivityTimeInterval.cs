namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// The time of an activity: a start with its UTC offset and a positive length. As an entity value
/// it is stored under "timeInterval" as { start, duration } (duration in whole seconds).
/// </summary>
public class ActivityTimeInterval
{
    public const string FieldName = "timeInterval";

    public DateTimeOffset Start { get; }
    public DateTimeOffset End { get; }

    public DateTime StartLocal => Start.DateTime;
    public DateTime EndLocal => End.DateTime;
    public DateTime StartUtc => Start.UtcDateTime;
    public DateTime EndUtc => End.UtcDateTime;
    public int Duration => (int)(End - Start).TotalSeconds;

    private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// Null unless the interval lasts at least one second.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
    {
        return (end - start).TotalSeconds >= 1 ? new ActivityTimeInterval(start, end) : null;
    }

    public KeyValuePair<string, dynamic> CreateFieldValue()
    {
        return KeyValuePair.Create<string, dynamic>(FieldName, new TimeIntervalValue(Start, Duration));
    }

    public static ActivityTimeInterval? FromValues(EntityValues? values)
    {
        var value = values?.GetValue<TimeIntervalValue>(FieldName);
        return value == null ? null : CreateValidOrNull(value.Start, value.Start.AddSeconds(value.Duration));
    }

    public record TimeIntervalValue(
        [property: Newtonsoft.Json.JsonProperty("start")] DateTimeOffset Start,
        [property: Newtonsoft.Json.JsonProperty("duration")] int Duration);
}
