/*
 * Holds one grouped row of a start/end report: group id and name, nullable average start, end,
 * active and away times, actual and expected durations, counts of early-leave and late days, and a
 * data flag.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndItem
{
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public int? AverageStartTime { get; set; }
    public int? AverageEndTime { get; set; }
    public int? AverageActiveTime { get; set; }
    public int? AverageAwayTime { get; set; }
    public int? Duration { get; set; }
    public int? ExpectedDuration { get; set; }
    public int? DaysEarlyLeave { get; set; }
    public int? DaysLateForWork { get; set; }
    public int? ExpectedStartTime { get; set; }
    public int? ExpectedEndTime { get; set; }
    public bool DataExists { get; set; }
}
