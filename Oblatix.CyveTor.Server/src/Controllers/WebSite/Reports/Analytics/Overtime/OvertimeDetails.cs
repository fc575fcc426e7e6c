/*
 * Builds one overtime report row per calendar day from fromDate to toDate, optionally limited to
 * chosen weekdays. Each row gets a day type from the work-free and additional work-day maps. For
 * dates up to today that are work days or had work, it then fills totals and averaged start and
 * end times from the map's single summary group.
 */
using System.Collections.Frozen;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// One day of the overtime report; the time fields stay null when no summary applies.
/// </summary>
public class OvertimeDetails
{
    public DateTime Date { get; set; }
    public required DayWorkTypeInfoModel DayType { get; set; }
    public int? StartTime { get; set; }
    public LeaveType LeaveType { get; set; }
    public int? EndTime { get; set; }
    public int? WorkTime { get; set; }
    public int? ExpectedWorkTime { get; set; }
    public int? Overtime { get; set; }

    public static OvertimeDetails[] CreateFromResult(
        RangeService rangeService,    
        DayOfWeek[]? daysOfWeek,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> dayWorkSummaryMapWithUsernames,
        DateOnly fromDate,
        DateOnly toDate,
        DateOnly today,
        bool isTodayFirstDayInRange,
        bool shouldIncludeLeaveType)
    {
        // Single() throws unless the map holds exactly one group. A date is kept if the range
        // service calls it a work day or any summary shows positive work time, so worked days off
        // still count.
        var summaryWorkAndActiveDays = dayWorkSummaryMapWithUsernames.Single().Value
            .Where(x => rangeService.IsWorkDay(x.Key) || 
                        x.Value.Any(v => v.WorkTime > TimeSpanSeconds.Zero))
            .ToDictionary();
        
        // A null daysOfWeek keeps every date in the range.
        var datesInRange = fromDate.Through(toDate)
            .Where(d => daysOfWeek == null || daysOfWeek.Any(dof => dof == d.DayOfWeek))
            .ToArray();

        var overtimeDetails = datesInRange.Select(d =>
        {
            var overtimeDetails = new OvertimeDetails
            {
                Date = d.ToDateTime(),
                DayType = DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend())
            };
            
            // When today is the first day of the range, rows carry only the date and day type.
            if(isTodayFirstDayInRange) return overtimeDetails;

            // Dictionary keys are unique, so this yields at most one entry, and none for dates
            // after today.
            var summaryGroupedByDate = summaryWorkAndActiveDays
                .Where(x => x.Key == d && x.Key <= today)
                .ToArray();

            if (summaryGroupedByDate.Any())
            {
                overtimeDetails.WorkTime = (int?)summaryGroupedByDate.Sum(x => (int)x.Value.Sum(v => v.WorkTime));
                overtimeDetails.ExpectedWorkTime = (int?)summaryGroupedByDate.Sum(x => (int)x.Value.Sum(v => v.ExpectedWorkTime));
                // For example, 30600 worked minus 28800 expected gives 1800, and a shortfall gives
                // a negative value.
                overtimeDetails.Overtime = overtimeDetails.WorkTime - overtimeDetails.ExpectedWorkTime;

                // Averages the start of each summary's day interval, then averages those per-date
                // results.
                var avgStartTime = summaryGroupedByDate.Average(g => g.Value.Average(v => v.DayInterval?.Start.ToTimeSpanSeconds()));
                overtimeDetails.StartTime = (int?)avgStartTime?.TotalSeconds;

                var avgEndTime = summaryGroupedByDate.Average(g => g.Value.Average(v => v.DayInterval?.End.ToTimeSpanSeconds()));
                overtimeDetails.EndTime = (int?)avgEndTime?.TotalSeconds;

                // Uses the first summary's leave type for the date, only when
                // shouldIncludeLeaveType is set.
                overtimeDetails.LeaveType = shouldIncludeLeaveType
                    ? summaryWorkAndActiveDays.GetValueOrDefault(d)?.FirstOrDefault()?.LeaveType
                    : null;
            }

            return overtimeDetails;
        })
        .ToArray();

        return overtimeDetails;
    }
}
