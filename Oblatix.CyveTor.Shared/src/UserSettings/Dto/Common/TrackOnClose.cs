namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// What the desktop client does about tracking when its window is closed.
/// </summary>
public enum TrackOnClose
{
    Ask,
    KeepTracking,
    StopTracking,
}
