/*
 * Packs usage chart data: the interval items, a MaxUsers count and the average start, end and
 * duration times. Two factories differ only in their input, grouped work summaries versus per-user
 * summaries, and both pass the input to UsageChartDataCalc with the same first argument.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageChartData
{
    /// <summary>
    /// Set to the number of dictionary keys in the input, meaning groups or users depending on the
    /// factory.
    /// </summary>
    public int MaxUsers { get; set; }
    public UsageChartDataItem[] Items { get; set; }
    public int AverageStartTimeInSeconds { get; set; }
    public int AverageEndTimeInSeconds { get; set; }
    public int AverageDurationInSeconds { get; set; }

    /// <summary>
    /// A null average start or end time becomes 0 in the output. The duration is 0 whenever
    /// RangeService.GetDuration returns null.
    /// </summary>
    public static UsageChartData CreateFromResult(DayStartShift shiftDayStart, int? averageStartTimeInSeconds,
        int? averageEndTimeInSeconds,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        int maxUsers = groupedDayWorkSummaries.Count;
        var items =
            UsageChartDataCalc.CalculateForGroupedDayWorkSummaries(10, shiftDayStart,
                groupedDayWorkSummaries);

        return new UsageChartData
        {
            MaxUsers = maxUsers, Items = items,
            AverageStartTimeInSeconds = averageStartTimeInSeconds ?? 0,
            AverageEndTimeInSeconds = averageEndTimeInSeconds ?? 0,
            AverageDurationInSeconds = RangeService.GetDuration(averageStartTimeInSeconds, averageEndTimeInSeconds) ??
                                       0
        };
    }

    /// <summary>
    /// Same as CreateFromResult, except that MaxUsers counts the ServerUser keys.
    /// </summary>
    public static UsageChartData CreateFromResultForWorkSummary(
        Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaries,
        DayStartShift shiftDayStart, int? averageStartTimeInSeconds, int? averageEndTimeInSeconds)
    {
        int maxUsers = dayWorkSummaries.Count;
        var items =
            UsageChartDataCalc.CalculateForDayWorkSummaries(10, shiftDayStart,
                dayWorkSummaries);

        return new UsageChartData
        {
            MaxUsers = maxUsers, Items = items,
            AverageStartTimeInSeconds = averageStartTimeInSeconds ?? 0,
            AverageEndTimeInSeconds = averageEndTimeInSeconds ?? 0,
            AverageDurationInSeconds = RangeService.GetDuration(averageStartTimeInSeconds, averageEndTimeInSeconds) ??
                                       0
        };
    }
}
