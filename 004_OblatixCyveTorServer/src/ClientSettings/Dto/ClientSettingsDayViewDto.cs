/*
 * Day view section, holding nothing but the nullable zoom settings object.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

public class ClientSettingsDayViewDto
{
    public ClientSettingsZoomDto Zoom { get; set; }
}
