/*
 * Immutable business model; FromDto passes each DTO field unchanged into the constructor.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record Business(int Id, string Name, string AccountId)
{
    public static Business FromDto(BusinessDto dto)
        => new(dto.Id, dto.Name, dto.AccountId);
}
