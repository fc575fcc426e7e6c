using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A time of day in whole seconds (00:00:00 to 23:59:59). Serialized as "HH:mm:ss".
/// Subtracting two times gives the time elapsed from the right to the left one, wrapping over
/// midnight (23:00 to 02:00 is 3 hours), like <see cref="TimeOnly"/>.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(TimeOnlySecondsNewtonsoftConverter))]
[JsonConverter(typeof(TimeOnlySecondsJsonConverter))]
public readonly struct TimeOnlySeconds : IEquatable<TimeOnlySeconds>, IComparable<TimeOnlySeconds>, IComparable
{
    public const int SecondsPerDay = 24 * 60 * 60;

    public static readonly TimeOnlySeconds Midnight = new(0);

    private readonly int _seconds;

    private TimeOnlySeconds(int secondsSinceMidnight)
    {
        _seconds = secondsSinceMidnight;
    }

    public TimeOnlySeconds(int hour, int minute, int second)
        : this(new TimeOnly(hour, minute, second))
    {
    }

    public TimeOnlySeconds(TimeOnly time)
    {
        _seconds = (int)(time.Ticks / TimeSpan.TicksPerSecond);
    }

    public int Hour => _seconds / 3600;
    public int Minute => _seconds / 60 % 60;
    public int Second => _seconds % 60;

    /// <summary>Seconds since midnight.</summary>
    public int TotalSeconds => _seconds;

    /// <summary>Any number of seconds, wrapped into one day.</summary>
    public static TimeOnlySeconds FromSeconds(long seconds) => new((int)(((seconds % SecondsPerDay) + SecondsPerDay) % SecondsPerDay));

    public static TimeOnlySeconds FromTimeSpan(TimeSpan timeSpan) => FromSeconds(timeSpan.Ticks / TimeSpan.TicksPerSecond);

    public TimeOnlySeconds AddSeconds(long seconds) => FromSeconds(_seconds + seconds);

    public TimeOnly ToTimeOnly() => new(_seconds * TimeSpan.TicksPerSecond);
    public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(_seconds);
    public TimeSpanSeconds ToTimeSpanSeconds() => new(_seconds);

    /// <summary>
    /// How long after the start of the shifted day this time lies, as a start time: the day start
    /// itself gives zero, so the result is 0 to 24h minus one second.
    /// </summary>
    public TimeSpanSeconds StartTimeToElapsedSinceDayStart(DayStartShift dayStartShift) => new(ElapsedSince(dayStartShift));

    /// <summary>
    /// How long after the start of the shifted day this time lies, as an end time: the day start
    /// itself gives 24h (the end of the day), so the result is 1 second to 24h.
    /// </summary>
    public TimeSpanSeconds EndTimeToElapsedSinceDayStart(DayStartShift dayStartShift)
    {
        var elapsed = ElapsedSince(dayStartShift);
        return new(elapsed == 0 ? SecondsPerDay : elapsed);
    }

    private int ElapsedSince(DayStartShift dayStartShift) =>
        ((_seconds - dayStartShift.DayStartTime()._seconds) % SecondsPerDay + SecondsPerDay) % SecondsPerDay;

    public static implicit operator TimeOnlySeconds(TimeOnly time) => new(time);
    public static implicit operator TimeOnly(TimeOnlySeconds time) => time.ToTimeOnly();
    public static explicit operator TimeSpan(TimeOnlySeconds time) => time.ToTimeSpan();

    public static TimeSpanSeconds operator -(TimeOnlySeconds end, TimeOnlySeconds start) =>
        new(((end._seconds - start._seconds) % SecondsPerDay + SecondsPerDay) % SecondsPerDay);

    public static bool operator ==(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds == b._seconds;
    public static bool operator !=(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds != b._seconds;
    public static bool operator <(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds < b._seconds;
    public static bool operator >(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds > b._seconds;
    public static bool operator <=(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds <= b._seconds;
    public static bool operator >=(TimeOnlySeconds a, TimeOnlySeconds b) => a._seconds >= b._seconds;

    public bool Equals(TimeOnlySeconds other) => _seconds == other._seconds;
    public override bool Equals(object? obj) => obj is TimeOnlySeconds other && Equals(other);
    public override int GetHashCode() => _seconds;
    public int CompareTo(TimeOnlySeconds other) => _seconds.CompareTo(other._seconds);
    public int CompareTo(object? obj) => obj is TimeOnlySeconds other ? CompareTo(other) : 1;
    public override string ToString() => ToTimeOnly().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public static TimeOnlySeconds Parse(string value) => TimeOnly.Parse(value, CultureInfo.InvariantCulture);
}

public sealed class TimeOnlySecondsJsonConverter : JsonConverter<TimeOnlySeconds>
{
    public override TimeOnlySeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Number
            ? TimeOnlySeconds.FromSeconds(reader.GetInt64())
            : TimeOnlySeconds.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, TimeOnlySeconds value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

public sealed class TimeOnlySecondsNewtonsoftConverter : Newtonsoft.Json.JsonConverter<TimeOnlySeconds>
{
    public override TimeOnlySeconds ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TimeOnlySeconds existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        reader.Value is string s
            ? TimeOnlySeconds.Parse(s)
            : TimeOnlySeconds.FromSeconds(Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture));

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TimeOnlySeconds value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(value.ToString());
}
