/*
 * Domain form of a time entry, built from its JSON-bound DTO by FromDto, with every field copied
 * across one to one.
 */
using System;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksTimeEntry(
    int? Id,
    int ProjectId,
    int? ServiceId,
    int? ClientId,
    DateTime StartedAt,
    long DurationInSeconds,
    int IdentityId,
    string Note,
    bool Billable,
    bool IsLogged = true)
{
    public static FreshBooksTimeEntry FromDto(FreshBooksTimeEntryDto dto)
    {
        return new FreshBooksTimeEntry(
            dto.Id,
            dto.ProjectId!.Value,
            dto.ServiceId,
            dto.ClientId,
            dto.StartedAt,
            dto.Duration,
            dto.IdentityId,
            dto.Note,
            dto.Billable,
            dto.IsLogged);
    }
}
