/*
 * Holds one group's usage totals and derives the average active time, average away time, average
 * interruptions and percent away from them. The parameterized constructor computes these once and
 * stores them in read-only fields.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageGridDataItem
{
    /// <summary>
    /// Derived values are set only by the parameterized constructor and are never recomputed when
    /// the totals change later.
    /// </summary>
    private readonly double? _avgNoOfInterruptions;

    private readonly double? _percentAway;
    private readonly int? _averageActiveTime;
    private readonly int? _averageAwayTime;

    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public int? TotalActiveTime { get; set; }
    public int? TotalAwayTime { get; set; }
    public int? TotalInterruptions { get; set; }

    public double? AvgInterruptions => _avgNoOfInterruptions;
    public double? PercentAway => _percentAway;
    public int? AverageActiveTime => _averageActiveTime;
    public int? AverageAwayTime => _averageAwayTime;

    /// <summary>
    /// This constructor leaves all derived values null.
    /// </summary>
    public UsageGridDataItem()
    {

    }
    public UsageGridDataItem(string groupId, string groupName, int? totalActiveTime, int? totalAwayTime, int? totalInterruptions, int activeDayCount)
    {
        GroupId = groupId;
        GroupName = groupName;
        TotalActiveTime = totalActiveTime;
        TotalAwayTime = totalAwayTime;
        TotalInterruptions = totalInterruptions;

        // The totals must be assigned first, because CalculatePercentAway reads the properties
        // rather than the parameters.
        _percentAway = CalculatePercentAway();
        _averageActiveTime = CalculateAverageTime(TotalActiveTime, activeDayCount);
        _averageAwayTime = CalculateAverageTime(TotalAwayTime, activeDayCount);
        _avgNoOfInterruptions = CalculateAvgNoOfInterruptions(TotalInterruptions, activeDayCount);

    }

    private double? CalculateAvgNoOfInterruptions(int? totalInterruptions, int activeDayCount)
    {
        if (totalInterruptions == null)
        {
            return null;
        }
        if (activeDayCount != 0)
        {
            // Fractional result: for example, 7 interruptions over 2 days give 3.5.
            return totalInterruptions / (double)activeDayCount;
        }
        return null;
    }

    private int? CalculateAverageTime(int? time, int activeDayCount)
    {
        if (time == null)
        {
            return null;
        }
        if (activeDayCount != 0)
        {
            // Integer division truncates: for example, 7 seconds over 2 days give 3.
            return time / activeDayCount;
        }
        return null;
    }

    private double? CalculatePercentAway()
    {
        if (TotalAwayTime == null || TotalActiveTime == null)
        {
            return null;
        }

        // When both totals are 0, the double division yields NaN. For example, 100 away and 300
        // active give 25.
        var totalTime = TotalActiveTime + TotalAwayTime;
        return ((double?)TotalAwayTime / totalTime) * 100;
    }
}
