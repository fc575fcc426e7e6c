/*
 * Carries a time entry in its JSON shape, where attributes map the snake_case names, and CreateDto
 * turns the domain record back into this form field by field.
 */
using System;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Id, Duration, Note and Billable have no attribute, so they keep their C# names under the
/// serializer's naming policy; IsLogged is true when its argument is omitted.
/// </summary>
public record FreshBooksTimeEntryDto(
    int? Id,
    [property: JsonPropertyName("project_id")]
    int? ProjectId,
    [property: JsonPropertyName("service_id")]
    int? ServiceId,
    [property: JsonPropertyName("client_id")]
    int? ClientId,
    [property: JsonPropertyName("started_at")]
    DateTime StartedAt,
    long Duration,
    [property: JsonPropertyName("identity_id")]
    int IdentityId,
    string Note,
    bool Billable,
    [property: JsonPropertyName("is_logged")]
    bool IsLogged = true)
{
    /// <summary>
    /// ProjectId widens from int to int?, so it is never null here and a later FromDto keeps the
    /// value.
    /// </summary>
    public static FreshBooksTimeEntryDto CreateDto(FreshBooksTimeEntry timeEntry)
    {
        return new FreshBooksTimeEntryDto(
            timeEntry.Id,
            timeEntry.ProjectId,
            timeEntry.ServiceId,
            timeEntry.ClientId,
            timeEntry.StartedAt,
            timeEntry.DurationInSeconds,
            timeEntry.IdentityId,
            timeEntry.Note,
            timeEntry.Billable,
            timeEntry.IsLogged);
    }
}
