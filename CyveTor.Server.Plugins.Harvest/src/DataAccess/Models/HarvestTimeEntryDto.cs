/*
 * Carries a time entry for JSON, with snake_case names on most fields, and is built from a
 * HarvestTimeEntry by copying each field in constructor order.
 */
using System.Text.Json.Serialization;
using System;
using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record HarvestTimeEntryDto(
    int? Id,
    [property: JsonPropertyName("project_id")] long? ProjectId,
    [property: JsonPropertyName("service_id")] long? TaskId,
    [property: JsonPropertyName("started_at")] DateTime StartedAt,
    long Duration,
    [property: JsonPropertyName("identity_id")] long IdentityId,
    string Note,
    bool Billable,
    [property: JsonPropertyName("is_logged")] bool IsLogged = true)
{
    
    public static HarvestTimeEntryDto CreateDto(HarvestTimeEntry timeEntry)
    {
        // Duration receives DurationInSeconds, so its value is in seconds.
        return new HarvestTimeEntryDto(timeEntry.Id, timeEntry.ProjectId, timeEntry.TaskId, timeEntry.StartedAt, timeEntry.DurationInSeconds, timeEntry.IdentityId, timeEntry.Note,  timeEntry.Billable, timeEntry.IsLogged);
    }
};
