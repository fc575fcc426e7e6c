/*
 * Builds the usage report view model from per-group, per-date work summaries. Grid and chart data
 * come from the full input. Detail rows are added only on request, and the three averages use only
 * dates that show activity.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageViewModel
{
    public int? AverageActiveTime { get; set; }
    public int? AverageAwayTime { get; set; }
    public double? AvgInterruptions { get; set; }
    public UsageGridData UsageGridData { get; set; }
    public UsageChartData UsageChartData { get; set; }
    public UsageDetailsGridData UsageDetailsGridData { get; set; }

    public static UsageViewModel CreateFromResult(DateOnly fromDate, DateOnly toDate, bool includeDetails, DayStartShift shiftDayStart, DayOfWeek[] daysOfWeek, IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries, bool includeLeaveType)
    {
        var usageGridData = UsageGridData.CreateFromResult(groupedDayWorkSummaries);

        // Flattens every group's date entries and keeps a date only if at least one of its
        // summaries has ActiveTime above zero. Each kept group-date pair counts once as a divisor.
        // For example, group A with three dates (one all zero) and group B with two active dates
        // give four entries.
        var groupedDayWorkSummariesPresent = groupedDayWorkSummaries.SelectMany(s => s.Value.Where(x => x.Value.Any(v => v.ActiveTime > TimeSpanSeconds.Zero))).ToArray();

        // Each average sums over all summaries in the kept entries and divides by the entry count,
        // or is null when no entry is kept. Away and active totals use integer division, so a
        // total of 7 over 2 entries yields 3. Interruptions divide as double.
        return new UsageViewModel
        {
            AvgInterruptions = groupedDayWorkSummariesPresent.Any() ? groupedDayWorkSummariesPresent.Sum(x => x.Value.Sum(v => v.ActiveTimes.GetNumberOfInterruptions())) / (double)groupedDayWorkSummariesPresent.Length : null,
            AverageAwayTime = groupedDayWorkSummariesPresent.Any() ? (int)groupedDayWorkSummariesPresent.Sum(x => x.Value.Sum(v => (TimeSpanSeconds?)v.AwayTime)) / groupedDayWorkSummariesPresent.Length : null,
            AverageActiveTime = groupedDayWorkSummariesPresent.Any() ? (int)groupedDayWorkSummariesPresent.Sum(x => x.Value.Sum(v => (TimeSpanSeconds?)v.ActiveTime)) / groupedDayWorkSummariesPresent.Length : null,
            UsageGridData = usageGridData,
            UsageChartData = UsageChartData.CreateFromResult(shiftDayStart, null, null, groupedDayWorkSummaries),
            UsageDetailsGridData = includeDetails ? UsageDetailsGridData.CreateFromResult(fromDate, toDate, daysOfWeek, workFreeDays, additionalWorkDays, groupedDayWorkSummaries, includeLeaveType) : null,
        };
    }
}
