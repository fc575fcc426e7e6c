using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A whole hour of the day (0 to 23). Serialized as the hour number.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(TimeOnlyHoursNewtonsoftConverter))]
[JsonConverter(typeof(TimeOnlyHoursJsonConverter))]
public readonly struct TimeOnlyHours : IEquatable<TimeOnlyHours>, IComparable<TimeOnlyHours>
{
    public TimeOnlyHours(int hour)
    {
        if (hour is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(hour), hour, "The hour must be 0 to 23.");
        Hour = hour;
    }

    public int Hour { get; }

    /// <summary>Adds any number of hours, wrapping over midnight (23 + 2 gives 1).</summary>
    public TimeOnlyHours AddHours(int hours) => new((int)(((Hour + (long)hours) % 24 + 24) % 24));

    public TimeOnlySeconds ToTimeOnlySeconds() => new(Hour, 0, 0);
    public TimeSpan ToTimeSpan() => TimeSpan.FromHours(Hour);

    /// <summary>The hour that contains the time.</summary>
    public static explicit operator TimeOnlyHours(TimeOnlySeconds time) => new(time.Hour);
    public static implicit operator TimeOnlySeconds(TimeOnlyHours hours) => hours.ToTimeOnlySeconds();
    public static implicit operator TimeOnly(TimeOnlyHours hours) => new(hours.Hour, 0);

    public static bool operator ==(TimeOnlyHours a, TimeOnlyHours b) => a.Hour == b.Hour;
    public static bool operator !=(TimeOnlyHours a, TimeOnlyHours b) => a.Hour != b.Hour;
    public static bool operator <(TimeOnlyHours a, TimeOnlyHours b) => a.Hour < b.Hour;
    public static bool operator >(TimeOnlyHours a, TimeOnlyHours b) => a.Hour > b.Hour;
    public static bool operator <=(TimeOnlyHours a, TimeOnlyHours b) => a.Hour <= b.Hour;
    public static bool operator >=(TimeOnlyHours a, TimeOnlyHours b) => a.Hour >= b.Hour;

    public bool Equals(TimeOnlyHours other) => Hour == other.Hour;
    public override bool Equals(object? obj) => obj is TimeOnlyHours other && Equals(other);
    public override int GetHashCode() => Hour;
    public int CompareTo(TimeOnlyHours other) => Hour.CompareTo(other.Hour);
    public override string ToString() => Hour.ToString("00", CultureInfo.InvariantCulture) + ":00";
}

public sealed class TimeOnlyHoursJsonConverter : JsonConverter<TimeOnlyHours>
{
    public override TimeOnlyHours Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt32());
    public override void Write(Utf8JsonWriter writer, TimeOnlyHours value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Hour);
}

public sealed class TimeOnlyHoursNewtonsoftConverter : Newtonsoft.Json.JsonConverter<TimeOnlyHours>
{
    public override TimeOnlyHours ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, TimeOnlyHours existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        new(Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture));

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, TimeOnlyHours value, Newtonsoft.Json.JsonSerializer serializer) => writer.WriteValue(value.Hour);
}
