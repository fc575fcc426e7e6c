/*
 * Maps one JSON task assignment that links a project to a task, reading activity and timestamps
 * from snake_case keys.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record TaskAssignmentDto(
    long Id,
    [property: JsonPropertyName("is_active")]
    bool IsActive,
    [property: JsonPropertyName("created_at")]
    DateTime CreatedAt,
    [property: JsonPropertyName("updated_at")]
    DateTime UpdatedAt,
    ProjectDto Project,
    TaskDto Task,
    bool Billable)
{
}
