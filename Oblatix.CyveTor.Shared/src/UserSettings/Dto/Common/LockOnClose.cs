namespace Oblatix.CyveTor.Shared.UserSettings.Dto.Common;

/// <summary>
/// Whether the desktop client locks its data when its window is closed.
/// </summary>
public enum LockOnClose
{
    Ask,
    Lock,
    DontLock,
}
