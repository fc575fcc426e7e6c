/*
 * Builds one usage row per group. It gathers every summary across all of a group's dates that has
 * positive active time, then totals their active time, away time and interruptions. It also passes
 * their count on, which is used as the day count for averages.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageGridData
{
    public UsageGridDataItem[] Items {get;set;}

    public static UsageGridData CreateFromResult(Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var items = groupedDayWorkSummaries.Select(x =>
        {
            var summaries = x.Value.SelectMany(s => s.Value.Where(v => v.ActiveTime > 0))
                .ToArray();
            return new UsageGridDataItem
            (
                x.Key.GroupId,
                x.Key.Name,
                summaries.Any() ? (int?)summaries.Sum(v => (TimeSpanSeconds?)v.ActiveTime) : null,
                summaries.Any() ? (int?)summaries.Sum(v => (TimeSpanSeconds?)v.AwayTime) : null,
                summaries.Any() ? summaries.Sum(v => v.ActiveTimes.GetNumberOfInterruptions()) : null,
                summaries.Length
            );
        }).ToArray();

        return new UsageGridData() {Items = items};

    }

}
