using System.Xml.Serialization;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Shared.Xml;

/// <summary>
/// One day of the tracking schedule of the older XML deployment file: the day (0 = Sunday) and
/// the times of day when tracking is on.
/// </summary>
public class LegacyDay
{
    public int DayOfWeek { get; set; }

    [XmlArrayItem("Interval")]
    public LegacyTrackingEnabledDto[]? TrackingEnabled { get; set; }
}
