/*
 * One chart point: an interval start in minutes and its average activity count.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageChartDataItem
{
    public int IntervalStartInMinute { get; set; }
    public double AverageActivityCount { get; set; }
}
