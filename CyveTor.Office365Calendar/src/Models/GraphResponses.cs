using System.Text.Json.Serialization;

namespace CyveTor.Office365Calendar.Models;

/// <summary>
/// One page of a Graph collection; NextPage is the full URL of the next page, or null on the last.
/// </summary>
public record GetCalendarItemsResponse(
    [property: JsonPropertyName("value")] CalendarItemDto[] Value,
    [property: JsonPropertyName("@odata.nextLink")] string? NextPage);

public record GetCalendarResponse(
    [property: JsonPropertyName("value")] CalendarDto[] Value,
    [property: JsonPropertyName("@odata.nextLink")] string? NextPage);

public record CalendarItemDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("categories")] List<string>? Categories,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("start")] DateTimeTimeZoneDto Start,
    [property: JsonPropertyName("end")] DateTimeTimeZoneDto End,
    [property: JsonPropertyName("location")] LocationDto? Location,
    [property: JsonPropertyName("isAllDay")] bool IsAllDay);

public record DateTimeTimeZoneDto(
    [property: JsonPropertyName("dateTime")] DateTime DateTime,
    [property: JsonPropertyName("timeZone")] string? TimeZone);

public record LocationDto([property: JsonPropertyName("displayName")] string? DisplayName);

/// <summary>
/// GET me/mailboxSettings/timezone answers {"value": "&lt;zone name&gt;"}.
/// </summary>
public record Office365TimeZoneDto([property: JsonPropertyName("value")] string TimeZone);
