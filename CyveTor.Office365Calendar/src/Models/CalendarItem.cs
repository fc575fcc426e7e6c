namespace CyveTor.Office365Calendar.Models;

/// <summary>
/// A calendar event as read from Graph; Start and End are in UTC (Graph's default for a calendar
/// view).
/// </summary>
public record CalendarItem(
    string Id,
    List<string>? Categories,
    string Subject,
    Start Start,
    End End,
    Location? Location,
    bool IsAllDay);

public record Start(DateTime DateTime)
{
    public static Start FromDto(DateTimeTimeZoneDto dto) => new(dto.DateTime);
}

public record End(DateTime DateTime)
{
    public static End FromDto(DateTimeTimeZoneDto dto) => new(dto.DateTime);
}

public record Location(string? DisplayName)
{
    public static Location? FromDto(LocationDto? dto) => dto == null ? null : new Location(dto.DisplayName);
}

/// <summary>
/// A calendar of the signed-in user; Color is a "#rrggbb" text or null.
/// </summary>
public record Office365CalendarData(string Id, string Name, string? Color, bool IsDefault);

/// <summary>
/// The mailbox time zone name as Graph gives it (a Windows zone id, e.g. "W. Europe Standard Time").
/// </summary>
public record Office365TimeZone(string TimeZone);

/// <summary>
/// An event's times clipped to the range asked for, at the calendar's offset.
/// </summary>
public record Office365CalendarItemStartEnd(DateTimeOffset StartTime, DateTimeOffset EndTime);
