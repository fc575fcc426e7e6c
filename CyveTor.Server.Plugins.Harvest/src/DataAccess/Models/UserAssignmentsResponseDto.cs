using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// DTO from Harvest API for user assignments.
/// </summary>
public record UserAssignmentsResponseDto(
    LinksDto Links,
    [property: JsonPropertyName("user_assignments")] UserAssignmentDto[] UserAssignments
);
