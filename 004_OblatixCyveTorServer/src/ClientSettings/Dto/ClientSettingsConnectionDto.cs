/*
 * Wraps the proxy section, whose password ClientSettingsMask masks and unmasks in place.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsConnectionDto
{
    public ClientSettingsConnectionProxyDto Proxy { get; set; }
}
