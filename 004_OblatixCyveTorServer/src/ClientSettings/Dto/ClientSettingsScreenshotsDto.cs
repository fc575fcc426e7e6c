/*
 * Client screenshot settings: an enabled flag, a directory, a size cap per environment directory
 * and the days to keep.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsScreenshotsDto
    {
        public bool? Enabled { get; set; }
        public string Dir { get; set; }
        public int? MaxEnvironmentDirSize { get; set; }
        public int? KeepDays { get; set; }
    }
}
