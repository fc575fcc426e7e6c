/*
 * Client settings paths section, holding only a data directory.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsPathsDto
    {
        public string DataDir { get; set; }
    }
}
