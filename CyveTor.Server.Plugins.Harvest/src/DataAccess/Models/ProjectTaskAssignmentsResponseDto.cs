/*
 * Holds one JSON page of task assignments with its links, reading the array from the snake_case
 * "task_assignments" key.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record ProjectTaskAssignmentsResponseDto(
    LinksDto Links,
    [property: JsonPropertyName("task_assignments")]
    TaskAssignmentDto[] TaskAssignments);
