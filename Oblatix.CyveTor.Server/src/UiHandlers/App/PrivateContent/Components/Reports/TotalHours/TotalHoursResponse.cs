/*
 * Flattens the grouped report result into one TotalHoursItem for each group that has an id.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours;

public record TotalHoursResponse(TotalHoursItem[] Items)
{
    public static TotalHoursItem[] CreateFromResult(
        Controllers.WebSite.Reports.Analytics.RangeService rangeService,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var result = groupedDayWorkSummaries
            .Select(x =>
            {
                // Keeps a day if it is a work day or any summary on it has active time above zero,
                // so worked off-days count and idle off-days drop out. The kept days' summaries
                // are then flattened.
                var items = x.Value
                    .Where(wd => rangeService.IsWorkDay(wd.Key) || wd.Value.Any(v => v.ActiveTime > TimeSpanSeconds.Zero))
                    .SelectMany(v => v.Value)
                    .ToArray();

                var anyItems = items.Any();
                
                // Groups without an id map to null and are removed by WhereNotNull.
                if (x.Key.GroupId is null)
                    return null;
                // With no kept summaries both totals are null rather than zero. Work time is
                // summed as long and cast to int, and the day total counts summaries, not distinct
                // dates.
                return new TotalHoursItem(
                    x.Key.GroupId,
                    x.Key.Name,
                    anyItems ? (int)items.Sum(ad => (long)ad.WorkTime) : null,
                    anyItems ? items.Length : null);
            })
            .WhereNotNull()
            .ToArray();
        return result;
    }
}
