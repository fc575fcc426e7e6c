/*
 * Records that mirror the JSON of a time-entry list response, plus a flat TimeEntry that FromDto
 * builds by copying IDs and names out of the nested user, project and task objects. It also turns
 * the start and end time strings into TimeOnly values.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record TimeEntryDto(
    long Id,
    UserDto User,
    ProjectDto Project,
    TaskDto Task,
    double Hours,
    string Notes,
    [property: JsonPropertyName("spent_date")] DateOnly SpentDate,
    [property: JsonPropertyName("started_time")] string? StartTime,
    [property: JsonPropertyName("ended_time")] string? EndTime,
    [property: JsonPropertyName("task_assignment")] TaskAssignmentDto TaskAssignment
);

public record TimeEntriesResponseDto(
    LinksDto Links,
    [property: JsonPropertyName("time_entries")] TimeEntryDto[] TimeEntries
);

public record TimeEntry(
    long? Id,
    long UserId,
    string Username,
    long ProjectId,
    string ProjectName,
    long TaskId,
    string TaskName,
    double Hours,
    string Notes,
    DateOnly SpentDate,
    TimeOnly? StartTime,
    TimeOnly? EndTime,
    bool Billable
)
{
    /// <summary>
    /// Billable is read from the entry's task assignment, not from the entry itself, so
    /// dto.TaskAssignment must be present.
    /// </summary>
    public static TimeEntry FromDto(TimeEntryDto dto) =>
        new(
            Id: dto.Id,
            UserId: dto.User.Id,
            Username: dto.User.Name,
            ProjectId: dto.Project.Id,
            ProjectName: dto.Project.Name,
            TaskId: dto.Task.Id,
            TaskName: dto.Task.Name,
            Hours: dto.Hours,
            Notes: dto.Notes,
            SpentDate: dto.SpentDate,
            StartTime: dto.StartTime is not null
                ? TimeOnly.ParseExact(dto.StartTime, ["H:mm", "h:mmtt"])
                : null,
            EndTime: dto.EndTime is not null
                ? TimeOnly.ParseExact(dto.EndTime, ["H:mm", "h:mmtt"])
                : null,
            Billable: dto.TaskAssignment.Billable
        );
}
