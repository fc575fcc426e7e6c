/*
 * Shape of the downloadable client deployment file: an override marker plus server and path
 * settings.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class DeploymentFileDto
{
    public string _override { get; set; }
    public ClientSettingsServerDto Server { get; set; }
    public ClientSettingsPathsDto Paths { get; set; }
}
