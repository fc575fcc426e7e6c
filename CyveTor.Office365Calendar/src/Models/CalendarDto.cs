/*
 * Record for one calendar in Graph's JSON, mapping id, name, hexColor and isDefaultCalendar onto
 * its four properties.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Office365Calendar.Models;

public record CalendarDto(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("name")]
    string Name,
    [property: JsonPropertyName("hexColor")]
    string Color,
    [property: JsonPropertyName("isDefaultCalendar")]
    bool IsDefault);
