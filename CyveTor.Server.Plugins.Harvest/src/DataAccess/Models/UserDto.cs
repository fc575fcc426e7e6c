/*
 * Maps a Harvest user's numeric id and display name.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record UserDto(long Id, string Name);
