namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// A time span of a day when the older clients track ("HH:mm" to "HH:mm").
/// </summary>
public class LegacyTrackingEnabledDto
{
    public string? From { get; set; }

    public string? To { get; set; }
}
