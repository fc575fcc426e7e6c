/*
 * Mirrors a time entry as exchanged in JSON, mapping each snake_case property name to a
 * constructor parameter; the billable and completed flags travel as integers, and
 * ScoroTimeEntry.FromDto reads IsBillable as true only when it equals 1.
 */
using System;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroTimeEntryDto(
    [property: JsonPropertyName("time_entry_id")] int TimeEntryId,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("start_datetime")] DateTime StartDateTime,
    [property: JsonPropertyName("duration")] TimeSpan Duration,
    [property: JsonPropertyName("billable_duration")] TimeSpan BillableDuration,
    [property: JsonPropertyName("is_billable")] int IsBillable,
    [property: JsonPropertyName("event_id")] int EventId,
    [property: JsonPropertyName("is_completed")] int IsCompleted
);
