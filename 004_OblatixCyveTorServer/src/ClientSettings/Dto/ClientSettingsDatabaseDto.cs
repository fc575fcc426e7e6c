/*
 * Database section holding only the forced password, which ClientSettingsMask masks and unmasks.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsDatabaseDto
{
    public string ForcedPassword { get; set; }
}
