using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole seconds (may be negative). Serialized as the number of seconds.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(TimeSpanSecondsNewtonsoftConverter))]
[JsonConverter(typeof(TimeSpanSecondsJsonConverter))]
public readonly struct TimeSpanSeconds : IEquatable<TimeSpanSeconds>, IComparable<TimeSpanSeconds>, IComparable
{
    public static readonly TimeSpanSeconds Zero = new(0);

    public TimeSpanSeconds(long seconds)
    {
        TotalSeconds = seconds;
    }

    public long TotalSeconds { get; }
    public double TotalMinutes => TotalSeconds / 60d;
    public double TotalHours => TotalSeconds / 3600d;
    public double TotalDays => TotalSeconds / 86400d;

    public static TimeSpanSeconds FromSeconds(long seconds) => new(seconds);
    public static TimeSpanSeconds FromMinutes(double minutes) => new((long)Math.Round(minutes * 60));
    public static TimeSpanSeconds FromHours(double hours) => new((long)Math.Round(hours * 3600));
    public static TimeSpanSeconds FromDays(double days) => new((long)Math.Round(days * 86400));

    /// <summary>Whole seconds of a TimeSpan; fractions of a second are dropped.</summary>
    public static TimeSpanSeconds FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.Ticks / TimeSpan.TicksPerSecond);

    public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(TotalSeconds);

    public TimeSpanSeconds Add(TimeSpanSeconds other) => new(TotalSeconds + other.TotalSeconds);
    public TimeSpanSeconds Subtract(TimeSpanSeconds other) => new(TotalSeconds - other.TotalSeconds);
    public TimeSpanSeconds Duration() => new(Math.Abs(TotalSeconds));

    /// <summary>
    /// The time of day reached this long after the start of the shifted day.
    /// </summary>
    public TimeOnlySeconds ElapsedSinceDayStartToStartTime(DayStartShift dayStartShift) =>
        dayStartShift.DayStartTime().AddSeconds(TotalSeconds);

    /// <summary>
    /// As <see cref="ElapsedSinceDayStartToStartTime"/>; a whole day (24h) ends at the day start time.
    /// </summary>
    public TimeOnlySeconds ElapsedSinceDayStartToEndTime(DayStartShift dayStartShift) =>
        dayStartShift.DayStartTime().AddSeconds(TotalSeconds);

    public static implicit operator TimeSpan(TimeSpanSeconds value) => value.ToTimeSpan();
    public static explicit operator TimeSpanSeconds(TimeSpan value) => FromTimeSpan(value);
    /// <summary>The number of seconds.</summary>
    public static implicit operator long(TimeSpanSeconds value) => value.TotalSeconds;
    public static explicit operator int(TimeSpanSeconds value) => checked((int)value.TotalSeconds);
    public static explicit operator double(TimeSpanSeconds value) => value.TotalSeconds;
    public static explicit operator TimeSpanSeconds(long seconds) => new(seconds);
    public static explicit operator TimeSpanSeconds(int seconds) => new(seconds);

    public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds + b.TotalSeconds);
    public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds - b.TotalSeconds);
    public static TimeSpanSeconds operator -(TimeSpanSeconds a) => new(-a.TotalSeconds);
    public static TimeSpanSeconds operator *(TimeSpanSeconds a, long factor) => new(a.TotalSeconds * factor);
    public static TimeSpanSeconds operator /(TimeSpanSeconds a, long divisor) => new(a.TotalSeconds / divisor);
    public static bool operator ==(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds == b.TotalSeconds;
    public static bool operator !=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds != b.TotalSeconds;
    public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds < b.TotalSeconds;
    public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds > b.TotalSeconds;
    public static bool operator <=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds <= b.TotalSeconds;
    public static bool operator >=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds >= b.TotalSeconds;

    // Comparisons with a number of seconds.
    public static bool operator ==(TimeSpanSeconds a, long seconds) => a.TotalSeconds == seconds;
    public static bool operator !=(TimeSpanSeconds a, long seconds) => a.TotalSeconds != seconds;
    public static bool operator <(TimeSpanSeconds a, long seconds) => a.TotalSeconds < seconds;
    public static bool operator >(TimeSpanSeconds a, long seconds) => a.TotalSeconds > seconds;
    public static bool operator <=(TimeSpanSeconds a, long seconds) => a.TotalSeconds <= seconds;
    public static bool operator >=(TimeSpanSeconds a, long seconds) => a.TotalSeconds >= seconds;

    public bool Equals(TimeSpanSeconds other) => TotalSeconds == other.TotalSeconds;
    public override bool Equals(object? obj) => obj is TimeSpanSeconds other && Equals(other);
    public override int GetHashCode() => TotalSeconds.GetHashCode();
    public int CompareTo(TimeSpanSeconds other) => TotalSeconds.CompareTo(other.TotalSeconds);
    public int CompareTo(object? obj) => obj is TimeSpanSeconds other ? CompareTo(other) : 1;
    public override string ToString() => ToTimeSpan().ToString("c", CultureInfo.InvariantCulture);
}

public sealed class TimeSpanSecondsJsonConverter : JsonConverter<TimeSpanSeconds>
{
    public override TimeSpanSeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(reader.TokenType == JsonTokenType.String ? long.Parse(reader.GetString()!, CultureInfo.InvariantCulture) : reader.GetInt64());

    public override void Write(Utf8JsonWriter writer, TimeSpanSeconds value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.TotalSeconds);
}

public sealed class TimeSpanSecondsNewtonsoftConverter : Newtonsoft.Json.JsonConverter<TimeSpanSeconds>
{
    public override TimeSpanSeconds ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TimeSpanSeconds existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        new(Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture));

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TimeSpanSeconds value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(value.TotalSeconds);
}
