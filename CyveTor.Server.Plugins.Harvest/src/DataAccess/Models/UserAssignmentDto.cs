/*
 * Maps a Harvest user assignment. The snake_case JSON fields are mapped explicitly, while Id,
 * Project and User use default naming.
 */
using System;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record UserAssignmentDto(long Id, [property: JsonPropertyName("is_active")] bool IsActive, [property: JsonPropertyName("created_at")] DateTime CreatedAt, [property: JsonPropertyName("updated_at")] DateTime UpdatedAt, ProjectDto Project, UserDto User);
