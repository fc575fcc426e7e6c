using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// DTO for creating a time entry with start and end timestamps.
/// </summary>
public record CreateTimeEntryTimestampDto(
    [property: JsonPropertyName("user_id")] long UserId,
    [property: JsonPropertyName("project_id")] long ProjectId,
    [property: JsonPropertyName("task_id")] long TaskId,
    [property: JsonPropertyName("spent_date")] DateOnly SpentDate,
    [property: JsonPropertyName("started_time")] string? StartedTime,
    [property: JsonPropertyName("ended_time")] string? EndedTime,
    double Hours,
    [property: JsonPropertyName("notes")] string Notes)
{
    /// <summary>
    /// With the flag off both times are null and only Hours applies. With it on, a missing end is
    /// the start (or midnight) plus Hours, so a midnight start with 1.5 hours gives "1:30"; a null or midnight start falls back to
    /// midnight formatted with the current culture's short time pattern.
    /// </summary>
    public static CreateTimeEntryTimestampDto CreateDto(TimeEntry timeEntry, bool useStartEndForTimeEntry) =>
        new(
            timeEntry.UserId,
            timeEntry.ProjectId,
            timeEntry.TaskId,
            timeEntry.SpentDate,
            // StartedTime
            useStartEndForTimeEntry
                ? timeEntry.StartTime is null || timeEntry.StartTime == TimeOnly.MinValue
                    ? TimeOnly.MinValue.ToString("t")
                    : timeEntry.StartTime.Value.ToString("H:mm")
                : null,
            // EndedTime
            useStartEndForTimeEntry
                ? (timeEntry.EndTime ?? (timeEntry.StartTime ?? TimeOnly.MinValue).AddHours(timeEntry.Hours)).ToString("H:mm")
                : null,
            timeEntry.Hours,
            timeEntry.Notes
        );
}
