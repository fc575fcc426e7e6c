/*
 * Flattens a task assignment DTO into a task record with its state and timestamps.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record ProjectTask(long Id, bool IsActive, DateTime CreatedAt, DateTime UpdatedAt, string Name)
{
    public static ProjectTask FromDto(TaskAssignmentDto dto)
    {
        // Id and Name come from the nested task, not from the assignment's own Id, while activity
        // and timestamps come from the assignment.
        return new ProjectTask(dto.Task.Id, dto.IsActive, dto.CreatedAt, dto.UpdatedAt, dto.Task.Name);
    }
}
