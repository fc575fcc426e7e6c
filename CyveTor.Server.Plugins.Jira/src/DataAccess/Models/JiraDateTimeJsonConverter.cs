/*
 * Converts DateTime values to and from JSON strings with millisecond precision and a numeric
 * offset. Format takes the offset from the shared TimeZone, which defaults to the system clock's
 * zone.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using Oblatix.CyveTor.Shared.TimeProviders;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public class JiraDateTimeJsonConverter : JsonConverter<DateTime>
{
    public static TimeZoneInfo TimeZone = Clock.System.TimeZone();

    private static readonly string DeserializeFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";

    private static readonly string SerializeFormat = "yyyy-MM-ddTHH:mm:ss.fffzz";

    public static string Format(DateTime dateTime)
    {
        // The offset comes from TimeZone, whatever the value's Kind is.
        var offset = TimeZone.GetUtcOffset(dateTime);
        var dateTimeOffset = new DateTimeOffset(dateTime, offset);
        // "zz" gives the sign and hours, and the offset's "mm" adds the minutes with no colon. For
        // example, +05:30 is written as "+0530".
        return $"{dateTimeOffset.ToString(SerializeFormat)}{dateTimeOffset.Offset:mm}";
    }

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The input must carry a colon offset such as "+05:30". With no styles given, ParseExact
        // converts the value to local time.
        return DateTime.ParseExact(
            reader.GetString(),
            DeserializeFormat,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Format(value));
    }
}
