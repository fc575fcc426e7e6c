/*
 * Carries a new display name and device display name for a timeline update request.
 */
namespace Oblatix.CyveTor.Server.Resources
{
    public class UpdateTimelineResource
    {
        public string UpdateDisplayName { get; set; }
        public string UpdateDeviceDisplayName { get; set; }
    }
}
