using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole minutes (may be negative). Serialized as the number of minutes.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(TimeSpanMinutesNewtonsoftConverter))]
[JsonConverter(typeof(TimeSpanMinutesJsonConverter))]
public readonly struct TimeSpanMinutes : IEquatable<TimeSpanMinutes>, IComparable<TimeSpanMinutes>, IComparable
{
    public static readonly TimeSpanMinutes Zero = new(0);

    public TimeSpanMinutes(long minutes)
    {
        TotalMinutes = minutes;
    }

    public long TotalMinutes { get; }
    public double TotalHours => TotalMinutes / 60d;
    public long TotalSeconds => TotalMinutes * 60;

    public static TimeSpanMinutes FromMinutes(long minutes) => new(minutes);
    public static TimeSpanMinutes FromHours(double hours) => new((long)Math.Round(hours * 60));
    public static TimeSpanMinutes FromDays(double days) => new((long)Math.Round(days * 1440));

    public TimeSpanMinutes Add(TimeSpanMinutes other) => new(TotalMinutes + other.TotalMinutes);
    public TimeSpan ToTimeSpan() => TimeSpan.FromMinutes(TotalMinutes);

    /// <summary>Whole minutes; a partial minute is dropped.</summary>
    public static explicit operator TimeSpanMinutes(TimeSpan value) => new(value.Ticks / TimeSpan.TicksPerMinute);
    /// <summary>Whole minutes; a partial minute is dropped.</summary>
    public static explicit operator TimeSpanMinutes(TimeSpanSeconds value) => new(value.TotalSeconds / 60);
    public static implicit operator TimeSpanSeconds(TimeSpanMinutes value) => new(value.TotalSeconds);
    public static explicit operator TimeSpan(TimeSpanMinutes value) => value.ToTimeSpan();
    public static explicit operator long(TimeSpanMinutes value) => value.TotalMinutes;
    public static explicit operator int(TimeSpanMinutes value) => checked((int)value.TotalMinutes);

    public static TimeSpanMinutes operator +(TimeSpanMinutes a, TimeSpanMinutes b) => new(a.TotalMinutes + b.TotalMinutes);
    public static TimeSpanMinutes operator -(TimeSpanMinutes a, TimeSpanMinutes b) => new(a.TotalMinutes - b.TotalMinutes);
    public static TimeSpanMinutes operator -(TimeSpanMinutes a) => new(-a.TotalMinutes);
    public static bool operator ==(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes == b.TotalMinutes;
    public static bool operator !=(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes != b.TotalMinutes;
    public static bool operator <(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes < b.TotalMinutes;
    public static bool operator >(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes > b.TotalMinutes;
    public static bool operator <=(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes <= b.TotalMinutes;
    public static bool operator >=(TimeSpanMinutes a, TimeSpanMinutes b) => a.TotalMinutes >= b.TotalMinutes;

    public bool Equals(TimeSpanMinutes other) => TotalMinutes == other.TotalMinutes;
    public override bool Equals(object? obj) => obj is TimeSpanMinutes other && Equals(other);
    public override int GetHashCode() => TotalMinutes.GetHashCode();
    public int CompareTo(TimeSpanMinutes other) => TotalMinutes.CompareTo(other.TotalMinutes);
    public int CompareTo(object? obj) => obj is TimeSpanMinutes other ? CompareTo(other) : 1;
    public override string ToString() => ToTimeSpan().ToString("c", CultureInfo.InvariantCulture);
}

public sealed class TimeSpanMinutesJsonConverter : JsonConverter<TimeSpanMinutes>
{
    public override TimeSpanMinutes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(reader.TokenType == JsonTokenType.String ? long.Parse(reader.GetString()!, CultureInfo.InvariantCulture) : reader.GetInt64());

    public override void Write(Utf8JsonWriter writer, TimeSpanMinutes value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.TotalMinutes);
}

public sealed class TimeSpanMinutesNewtonsoftConverter : Newtonsoft.Json.JsonConverter<TimeSpanMinutes>
{
    public override TimeSpanMinutes ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TimeSpanMinutes existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        new(Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture));

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TimeSpanMinutes value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(value.TotalMinutes);
}
