/*
 * Holds a Harvest time entry for the domain layer, built from the API DTO by FromDto.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>
/// Public model for Harvest time entries (domain layer).
/// </summary>
public record HarvestTimeEntry(
    int? Id,
    long ProjectId,
    long TaskId,
    DateTime StartedAt,
    long DurationInSeconds,
    long IdentityId,
    string Note,
    bool Billable,
    bool IsLogged = true)
{
    /// <summary>
    /// Requires ProjectId and TaskId on the DTO: reading .Value throws InvalidOperationException
    /// when either is null. Duration is copied unchanged into DurationInSeconds.
    /// </summary>
    public static HarvestTimeEntry FromDto(HarvestTimeEntryDto dto) =>
        new(dto.Id, dto.ProjectId!.Value, dto.TaskId!.Value, dto.StartedAt, dto.Duration, dto.IdentityId, dto.Note, dto.Billable, dto.IsLogged);
}
