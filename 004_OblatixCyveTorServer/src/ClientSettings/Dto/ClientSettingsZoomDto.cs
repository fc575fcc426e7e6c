/*
 * Zoom settings, holding only whether to remember the range.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsZoomDto
    {
        public bool? RememberRange { get; set; }
    }
}
