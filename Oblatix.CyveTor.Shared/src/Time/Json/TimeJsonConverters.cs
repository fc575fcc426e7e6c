using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Time.Json;

/// <summary>Writes a DateOnly as "yyyy-MM-dd" (Newtonsoft.Json) and reads that or a date and time.</summary>
public sealed class DateOnlyNewtonsoftJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(DateOnly) || objectType == typeof(DateOnly?);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
        reader.Value switch
        {
            null => objectType == typeof(DateOnly?) ? null : throw new JsonSerializationException("A date is required."),
            DateTime dateTime => DateOnly.FromDateTime(dateTime),
            DateTimeOffset offset => DateOnly.FromDateTime(offset.DateTime),
            var value => ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture)!)
        };

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is DateOnly date)
        {
            writer.WriteValue(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteNull();
        }
    }

    private static DateOnly ParseDate(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
}

/// <summary>Writes a TimeOnly as "HH:mm:ss" (with fractions when it has them) and reads it back (Newtonsoft.Json).</summary>
public sealed class TimeOnlyNewtonsoftJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(TimeOnly) || objectType == typeof(TimeOnly?);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
        reader.Value switch
        {
            null => objectType == typeof(TimeOnly?) ? null : throw new JsonSerializationException("A time is required."),
            DateTime dateTime => TimeOnly.FromDateTime(dateTime),
            TimeSpan timeSpan => TimeOnly.FromTimeSpan(timeSpan),
            var value => TimeOnly.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture)
        };

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is TimeOnly time)
        {
            writer.WriteValue(time.ToString(time.Ticks % TimeSpan.TicksPerSecond == 0 ? "HH:mm:ss" : "HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteNull();
        }
    }
}

/// <summary>The text form of a DateTimeSeconds used in keys and JSON: "yyyy-MM-ddTHH:mm:ss" (with "Z" for UTC).</summary>
public static class DateTimeSecondsJson
{
    public static string Serialize(DateTimeSeconds value) =>
        value.Value.ToString(value.Kind == DateTimeKind.Utc ? "yyyy-MM-ddTHH:mm:ssZ" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    public static DateTimeSeconds Deserialize(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}

/// <summary>The text form of a time of day in minutes: "HH:mm".</summary>
public static class TimeOnlyMinutesJson
{
    public static string Serialize(TimeOnlyMinutes value) => value.ToString();

    public static string Serialize(TimeOnlySeconds value) => ((TimeOnlyMinutes)value).ToString();

    public static TimeOnlyMinutes Deserialize(string text) => TimeOnlyMinutes.Parse(text);
}
