using System.Xml.Serialization;
using Oblatix.CyveTor.Shared.Xml;

namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// The tracking schedule of the older clients: the days with their tracked times.
/// </summary>
public class LegacyTrackingScheduleDto
{
    [XmlArrayItem("Day")]
    public LegacyDay[]? ScheduledDays { get; set; }
}
