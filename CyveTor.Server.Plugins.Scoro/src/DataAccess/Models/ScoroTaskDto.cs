/*
 * JSON shape of a task; the attributes map snake_case fields such as related_users onto these
 * properties, and ScoroTask.FromDto turns it into the domain record.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroTaskDto(
    [property: JsonPropertyName("event_id")]
    int EventId,
    [property: JsonPropertyName("event_name")]
    string EventName,
    [property: JsonPropertyName("project_name")]
    string ProjectName,
    [property: JsonPropertyName("project_id")]
    int ProjectId,
    [property: JsonPropertyName("related_users")]
    int[] AssignedUsers);
