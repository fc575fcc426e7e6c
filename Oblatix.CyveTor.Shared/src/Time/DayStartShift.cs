using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// The hour at which a (shifted) day starts, as an offset from midnight in whole hours. With +4 the
/// day D runs from D 04:00 to D+1 04:00; with -2 it runs from D-1 22:00 to D 22:00.
/// Serialized as the number of hours.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(DayStartShiftNewtonsoftConverter))]
[JsonConverter(typeof(DayStartShiftJsonConverter))]
public readonly struct DayStartShift : IEquatable<DayStartShift>, IComparable<DayStartShift>
{
    public static readonly DayStartShift Zero = new(0);

    public DayStartShift(int hours)
    {
        if (hours <= -24 || hours >= 24)
        {
            throw new ArgumentOutOfRangeException(nameof(hours), hours, "The day start shift must be between -23 and 23 hours.");
        }

        Hours = hours;
    }

    public int Hours { get; }

    public TimeSpan ToTimeSpan() => TimeSpan.FromHours(Hours);

    /// <summary>The time of day at which the shifted day starts (22:00 for -2).</summary>
    public TimeOnlySeconds DayStartTime() => TimeOnlySeconds.FromSeconds(((Hours % 24) + 24) % 24 * 3600);

    /// <summary>The 24 hours of the shifted day in their order, starting with the day start hour.</summary>
    public IEnumerable<TimeOnlyHours> GetHours()
    {
        var first = new TimeOnlyHours(0).AddHours(Hours);
        return Enumerable.Range(0, 24).Select(h => first.AddHours(h));
    }

    public static implicit operator TimeSpan(DayStartShift shift) => shift.ToTimeSpan();

    /// <summary>The shift in hours.</summary>
    public static implicit operator int(DayStartShift shift) => shift.Hours;

    public bool Equals(DayStartShift other) => Hours == other.Hours;
    public override bool Equals(object? obj) => obj is DayStartShift other && Equals(other);
    public override int GetHashCode() => Hours;
    public int CompareTo(DayStartShift other) => Hours.CompareTo(other.Hours);
    public override string ToString() => Hours.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(DayStartShift a, DayStartShift b) => a.Hours == b.Hours;
    public static bool operator !=(DayStartShift a, DayStartShift b) => a.Hours != b.Hours;
    public static bool operator <(DayStartShift a, DayStartShift b) => a.Hours < b.Hours;
    public static bool operator >(DayStartShift a, DayStartShift b) => a.Hours > b.Hours;
    public static bool operator <=(DayStartShift a, DayStartShift b) => a.Hours <= b.Hours;
    public static bool operator >=(DayStartShift a, DayStartShift b) => a.Hours >= b.Hours;
}

public sealed class DayStartShiftJsonConverter : JsonConverter<DayStartShift>
{
    public override DayStartShift Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(reader.TokenType == JsonTokenType.String ? int.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture) : reader.GetInt32());

    public override void Write(Utf8JsonWriter writer, DayStartShift value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.Hours);
}

public sealed class DayStartShiftNewtonsoftConverter : Newtonsoft.Json.JsonConverter<DayStartShift>
{
    public override DayStartShift ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, DayStartShift existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
        new(Convert.ToInt32(reader.Value, System.Globalization.CultureInfo.InvariantCulture));

    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, DayStartShift value, Newtonsoft.Json.JsonSerializer serializer) =>
        writer.WriteValue(value.Hours);
}
