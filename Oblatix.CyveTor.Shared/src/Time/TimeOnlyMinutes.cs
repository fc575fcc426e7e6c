using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A time of day in whole minutes (00:00 to 23:59). Serialized as "HH:mm".
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(TimeOnlyMinutesNewtonsoftConverter))]
[JsonConverter(typeof(TimeOnlyMinutesJsonConverter))]
public readonly struct TimeOnlyMinutes : IEquatable<TimeOnlyMinutes>, IComparable<TimeOnlyMinutes>
{
    public static readonly TimeOnlyMinutes Midnight = new(0, 0);

    private readonly int _minutes;

    public TimeOnlyMinutes(int hour, int minute)
    {
        if (hour is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(hour));
        if (minute is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(minute));
        _minutes = hour * 60 + minute;
    }

    public int Hour => _minutes / 60;
    public int Minute => _minutes % 60;
    public int TotalMinutes => _minutes;

    /// <summary>The time of day of a TimeSpan (wrapped into one day); seconds are dropped.</summary>
    public static TimeOnlyMinutes FromTimeSpan(TimeSpan timeSpan)
    {
        var minutes = (int)(((timeSpan.Ticks / TimeSpan.TicksPerMinute) % 1440 + 1440) % 1440);
        return new TimeOnlyMinutes(minutes / 60, minutes % 60);
    }

    public TimeSpan ToTimeSpan() => TimeSpan.FromMinutes(_minutes);
    public TimeOnly ToTimeOnly() => new(Hour, Minute);

    /// <summary>Seconds are dropped.</summary>
    public static explicit operator TimeOnlyMinutes(TimeOnlySeconds time) => new(time.Hour, time.Minute);
    public static explicit operator TimeOnlyMinutes(TimeOnly time) => new(time.Hour, time.Minute);
    public static implicit operator TimeOnlySeconds(TimeOnlyMinutes time) => new(time.Hour, time.Minute, 0);
    public static implicit operator TimeOnly(TimeOnlyMinutes time) => time.ToTimeOnly();

    public static bool operator ==(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes == b._minutes;
    public static bool operator !=(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes != b._minutes;
    public static bool operator <(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes < b._minutes;
    public static bool operator >(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes > b._minutes;
    public static bool operator <=(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes <= b._minutes;
    public static bool operator >=(TimeOnlyMinutes a, TimeOnlyMinutes b) => a._minutes >= b._minutes;

    public bool Equals(TimeOnlyMinutes other) => _minutes == other._minutes;
    public override bool Equals(object? obj) => obj is TimeOnlyMinutes other && Equals(other);
    public override int GetHashCode() => _minutes;
    public int CompareTo(TimeOnlyMinutes other) => _minutes.CompareTo(other._minutes);
    public override string ToString() => ToTimeOnly().ToString("HH:mm", CultureInfo.InvariantCulture);

    public static TimeOnlyMinutes Parse(string value) => (TimeOnlyMinutes)TimeOnly.Parse(value, CultureInfo.InvariantCulture);
}

public sealed class TimeOnlyMinutesJsonConverter : JsonConverter<TimeOnlyMinutes>
{
    public override TimeOnlyMinutes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TimeOnlyMinutes.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, TimeOnlyMinutes value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

public sealed class TimeOnlyMinutesNewtonsoftConverter : Newtonsoft.Json.JsonConverter<TimeOnlyMinutes>
{
    public override TimeOnlyMinutes ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TimeOnlyMinutes existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        TimeOnlyMinutes.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!);

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TimeOnlyMinutes value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(value.ToString());
}
