/*
 * Member model holding only an Id, which FromDto copies from the DTO.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksMember(int Id)
{
    public static FreshBooksMember FromDto(FreshBooksMemberDto dto)
        => new(dto.Id);
}
