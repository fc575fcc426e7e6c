/*
 * Immutable client model; FromDto passes the DTO's four fields, in order, to the constructor.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksClient(int Id, string Organization, string FirstName, string LastName)
{
    public static FreshBooksClient FromDto(FreshBooksClientDto dto)
        => new(dto.Id, dto.Organization, dto.FirstName, dto.LastName);
}
