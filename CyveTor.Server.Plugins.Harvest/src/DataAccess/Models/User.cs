/*
 * Maps a user DTO to a domain User by copying its Id and Name.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record User(long Id, string Name)
{
    public static User FromDto(UserDto dto) => new(Id: dto.Id, Name: dto.Name);
}
