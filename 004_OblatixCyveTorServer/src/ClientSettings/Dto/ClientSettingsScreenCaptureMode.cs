namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// Which area a screen capture covers, from every screen down to one window.
/// </summary>
public enum ClientSettingsScreenCaptureMode
{
    AllScreens,
    ActiveScreen,
    ActiveWindow,
}
