/*
 * Holds the version-check switch, which FromXmlDeploymentFile leaves null when the legacy file has
 * no upgrade section.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsAutomaticVersionCheckDto
{
    public bool? Enabled { get; set; }
}
