/*
 * Client privacy and notification settings. Each property is nullable, so any value can be absent.
 */
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsPrivacyAndNotificationsDto
    {
        public bool? ShowTrayIcon { get; set; }
        public bool? ComingFromAwayNotification { get; set; }
        public bool? ShowAwayViewIfStopwatchIsRunning { get; set; }
        public TrackOnClose? TrackOnClose { get; set; }
        public LockOnClose? LockOnClose { get; set; }
    }
}
