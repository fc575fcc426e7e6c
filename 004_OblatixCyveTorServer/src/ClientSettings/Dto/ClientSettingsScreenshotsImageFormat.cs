namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// File formats a screenshot can be saved in.
/// </summary>
public enum ClientSettingsScreenshotsImageFormat
{
    Png,
    Jpg,
    Ico,
}
