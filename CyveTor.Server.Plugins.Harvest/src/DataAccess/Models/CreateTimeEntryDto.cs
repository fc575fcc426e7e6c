/*
 * Holds the fields for creating a time entry by duration, with snake_case JSON names for all but
 * Hours, which has no JsonPropertyName attribute, so its JSON name depends on the serializer
 * options.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// DTO for creating a time entry with duration.
/// </summary>
public record CreateTimeEntryDto(
    [property: JsonPropertyName("user_id")] long UserId,
    [property: JsonPropertyName("project_id")] long ProjectId,
    [property: JsonPropertyName("task_id")] long TaskId,
    double Hours,
    [property: JsonPropertyName("spent_date")] DateOnly SpentDate,
    [property: JsonPropertyName("notes")] string Notes)
{
    /// <summary>
    /// Copies all six fields straight from the TimeEntry, with no conversion or checks.
    /// </summary>
    public static CreateTimeEntryDto CreateDto(TimeEntry timeEntry) =>
        new(
            timeEntry.UserId,
            timeEntry.ProjectId,
            timeEntry.TaskId,
            timeEntry.Hours,
            timeEntry.SpentDate,
            timeEntry.Notes);
}
