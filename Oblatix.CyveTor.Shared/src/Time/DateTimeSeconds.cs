using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A date and time truncated to whole seconds (the DateTime's Kind is kept).
/// Serialized as an ISO 8601 date and time.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(DateTimeSecondsNewtonsoftConverter))]
[JsonConverter(typeof(DateTimeSecondsJsonConverter))]
public readonly struct DateTimeSeconds : IEquatable<DateTimeSeconds>, IComparable<DateTimeSeconds>, IComparable
{
    private readonly DateTime _value;

    public DateTimeSeconds(DateTime value)
    {
        _value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }

    public DateTimeSeconds(int year, int month, int day, int hour, int minute, int second, DateTimeKind kind = DateTimeKind.Unspecified)
        : this(new DateTime(year, month, day, hour, minute, second, kind))
    {
    }

    public static readonly DateTimeSeconds MinValue = new(DateTime.MinValue);
    public static readonly DateTimeSeconds MaxValue = new(DateTime.MaxValue);

    public DateTime Value => _value;
    public DateOnly Date => DateOnly.FromDateTime(_value);
    public TimeOnlySeconds Time => TimeOnly.FromDateTime(_value);
    public DateTimeKind Kind => _value.Kind;

    /// <summary>The shifted day this time belongs to as a start time (the day start belongs to the new day).</summary>
    public DateOnly ShiftedStartDate(DayStartShift dayStartShift) => _value.ShiftedStartDate(dayStartShift);

    /// <summary>The shifted day this time belongs to as an end time (the day start still ends the previous day).</summary>
    public DateOnly ShiftedEndDate(DayStartShift dayStartShift) => _value.ShiftedEndDate(dayStartShift);

    public DateTimeSeconds AddSeconds(long seconds) => new(_value.AddSeconds(seconds));
    public DateTimeSeconds AddDays(int days) => new(_value.AddDays(days));
    public DateTimeSeconds Add(TimeSpanSeconds timeSpan) => new(_value.AddSeconds(timeSpan.TotalSeconds));

    public static implicit operator DateTime(DateTimeSeconds value) => value._value;
    public static implicit operator DateTimeSeconds(DateTime value) => new(value);
    public static explicit operator DateTimeOffset(DateTimeSeconds value) => new(value._value);

    public static TimeSpanSeconds operator -(DateTimeSeconds a, DateTimeSeconds b) => new((a._value.Ticks - b._value.Ticks) / TimeSpan.TicksPerSecond);
    public static DateTimeSeconds operator +(DateTimeSeconds a, TimeSpanSeconds b) => a.Add(b);
    public static DateTimeSeconds operator -(DateTimeSeconds a, TimeSpanSeconds b) => a.Add(-b);
    public static bool operator ==(DateTimeSeconds a, DateTimeSeconds b) => a._value == b._value;
    public static bool operator !=(DateTimeSeconds a, DateTimeSeconds b) => a._value != b._value;
    public static bool operator <(DateTimeSeconds a, DateTimeSeconds b) => a._value < b._value;
    public static bool operator >(DateTimeSeconds a, DateTimeSeconds b) => a._value > b._value;
    public static bool operator <=(DateTimeSeconds a, DateTimeSeconds b) => a._value <= b._value;
    public static bool operator >=(DateTimeSeconds a, DateTimeSeconds b) => a._value >= b._value;

    // Comparisons with a DateTime compare the whole DateTime (not truncated).
    public static bool operator ==(DateTimeSeconds a, DateTime b) => a._value == b;
    public static bool operator !=(DateTimeSeconds a, DateTime b) => a._value != b;
    public static bool operator <(DateTimeSeconds a, DateTime b) => a._value < b;
    public static bool operator >(DateTimeSeconds a, DateTime b) => a._value > b;
    public static bool operator <=(DateTimeSeconds a, DateTime b) => a._value <= b;
    public static bool operator >=(DateTimeSeconds a, DateTime b) => a._value >= b;
    public static bool operator ==(DateTime a, DateTimeSeconds b) => a == b._value;
    public static bool operator !=(DateTime a, DateTimeSeconds b) => a != b._value;
    public static bool operator <(DateTime a, DateTimeSeconds b) => a < b._value;
    public static bool operator >(DateTime a, DateTimeSeconds b) => a > b._value;
    public static bool operator <=(DateTime a, DateTimeSeconds b) => a <= b._value;
    public static bool operator >=(DateTime a, DateTimeSeconds b) => a >= b._value;

    public bool Equals(DateTimeSeconds other) => _value == other._value;
    public override bool Equals(object? obj) => obj is DateTimeSeconds other && Equals(other);
    public override int GetHashCode() => _value.GetHashCode();
    public int CompareTo(DateTimeSeconds other) => _value.CompareTo(other._value);
    public int CompareTo(object? obj) => obj is DateTimeSeconds other ? CompareTo(other) : 1;
    public override string ToString() => _value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public string ToString(string format, IFormatProvider? provider = null) => _value.ToString(format, provider ?? CultureInfo.InvariantCulture);
}

public sealed class DateTimeSecondsJsonConverter : JsonConverter<DateTimeSeconds>
{
    public override DateTimeSeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.GetDateTime();
    public override void Write(Utf8JsonWriter writer, DateTimeSeconds value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
}

/// <summary>
/// Also serves DateTimeSeconds? (Newtonsoft gives a nullable the converter of its type): a JSON null
/// reads as null.
/// </summary>
public sealed class DateTimeSecondsNewtonsoftConverter : Newtonsoft.Json.JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(DateTimeSeconds) || objectType == typeof(DateTimeSeconds?);

    public override object? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        reader.Value switch
        {
            null => objectType == typeof(DateTimeSeconds) ? default(DateTimeSeconds) : null,
            DateTime dateTime => (DateTimeSeconds)dateTime,
            DateTimeOffset offset => (DateTimeSeconds)offset.DateTime,
            var other => (DateTimeSeconds)DateTime.Parse(Convert.ToString(other, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        };

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(((DateTimeSeconds)value!).Value);
}
