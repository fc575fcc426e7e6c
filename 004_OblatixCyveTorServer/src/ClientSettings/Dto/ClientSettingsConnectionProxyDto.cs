/*
 * Proxy credentials: ClientSettingsMask transforms Password but leaves Username as plain text.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsConnectionProxyDto
{
    public string Username { get; set; }

    public string Password { get; set; }
}
