/*
 * License key section. ClientSettingsMask transforms it unless it holds a display placeholder.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}
