/*
 * Converts a deserialized task DTO into the domain task, copying every field unchanged except the
 * assigned users.
 */
namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroTask(int EventId, string EventName, int ProjectId, string ProjectName, int[] AssignedUsers)
{
    public static ScoroTask FromDto(ScoroTaskDto dto)
    {
        var eventId = dto.EventId;
        var eventName = dto.EventName;
        var projectId = dto.ProjectId;
        var projectName = dto.ProjectName;
        var assignedUsers = dto.AssignedUsers;

        // An array of exactly one zero becomes null, so [0] gives null while [0, 5] or [7] pass
        // through as they are.
        return new ScoroTask(eventId, eventName, projectId, projectName, assignedUsers is [0] ? null : dto.AssignedUsers);
    }
}
