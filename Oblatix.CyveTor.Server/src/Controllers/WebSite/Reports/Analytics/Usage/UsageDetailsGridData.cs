/*
 * Builds one usage row per calendar date from fromDate through toDate, optionally keeping only the
 * listed weekdays. The grouped summaries are first flattened into date entries where some summary
 * has positive active time. Each date then looks up its entry there to total active time, away
 * time and interruptions, and to derive the percent away. The day type comes from the work-free
 * and additional work-day maps.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageDetailsGridData
{
    public UsageDetailsGridDataItem[] Items { get; set; }

    public static UsageDetailsGridData CreateFromResult
    (
        DateOnly fromDate, 
        DateOnly toDate,
        DayOfWeek[] daysOfWeek,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, 
        Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        bool includeLeaveType
    )
    {
        var dates = fromDate.Through(toDate);
            
        // A null daysOfWeek keeps every date in the range.
        if (daysOfWeek != null)
        {
            dates = dates.Where(d => daysOfWeek.Contains(d.DayOfWeek));
        }

        // A date is kept with all of its summaries, including those with zero active time, as long
        // as at least one of them has ActiveTime above zero.
        var activeDaysSummary = groupedDayWorkSummaries
            .SelectMany(g => g.Value.Where(x => x.Value.Any(v => v.ActiveTime > 0)).ToArray())
                .ToArray();
            
        var items = dates.Select(d =>
        {
            // Dates without an active entry get null here, so Active, Away, PercentAway,
            // Interruptions and LeaveType all come out null rather than zero.
            var dailySummary = activeDaysSummary.SingleOrDefault(ad => ad.Key.Equals(d)).Value;
                
            return new UsageDetailsGridDataItem
            {
                Date = d.ToDateTime(),
                Active = (int?)dailySummary?.Sum(ad => (long)ad.ActiveTime),
                Away = (int?)dailySummary?.Sum(ad => (long)ad.AwayTime),
                DayType = DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend()),
                PercentAway = dailySummary == null
                    ? null
                    : (double)dailySummary.Sum(ad => (long)ad.AwayTime) / (dailySummary.Sum(ad => (long)ad.ActiveTime) + dailySummary.Sum(ad => (long)ad.AwayTime)) * 100,
                Interruptions = (int?)dailySummary?.Sum(ad => (long)ad.ActiveTimes.GetNumberOfInterruptions()),
                LeaveType = includeLeaveType ? dailySummary?.FirstOrDefault()?.LeaveType : null
            };
        }).ToArray();

        return new UsageDetailsGridData { Items = items };
    }
        
}
