/*
 * Expands one leave into one row per calendar day for date-based reports. The leave's period is
 * cut to an optional report window, and each day is tagged with its work type from the
 * work-free-day and additional-work-day lookups and a weekend check.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Helpers;
using DateOnlyHelper = Oblatix.CyveTor.Shared.Time.DateOnlyHelper;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeavesByDate(
    DateOnly Date,
    DayWorkTypeInfoModel DayType,
    string DisplayName,
    LeaveTypeModel Type,
    int LeaveId,
    LeaveApprovalStatus? LeaveApproved,
    DayFractionType DayFractionType)
{
    /// <summary>
    /// Every row shares the leave's user name, type, id, approval status and day fraction; only the
    /// date and its day type vary.
    /// </summary>
    public static LeavesByDate[] CreateFromResult(
        LeaveWithUserAndDateTimeModel leave,
        RangeService rangeService,
        DateOnly? fromDate,
        DateOnly? toDate,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
    {
        // Times are dropped and the range is clamped to the window. For example, a leave from 3
        // March 14:00 to 10 March with fromDate 5 March and toDate null passes 5 March to 10
        // March.
        var days = rangeService.GetAllDays(
            fromDate != null
                ? DateOnlyHelper.Max(leave.From.ToDateOnly(), fromDate.Value)
                : leave.From.ToDateOnly(),
            toDate != null
                ? DateOnlyHelper.Min(leave.To.ToDateOnly(), toDate.Value)
                : leave.To.ToDateOnly()
        );

        // Each day's type is computed from both lookups together with d.IsWeekend().
        return days.Select(
                d =>
                    new LeavesByDate(
                        d,
                        DayWorkTypeInfoModel.Create(
                            d,
                            workFreeDays,
                            additionalWorkDays,
                            d.IsWeekend()
                        ),
                        leave.User.DisplayName,
                        leave.LeaveType,
                        leave.Id,
                        leave.Approved,
                        leave.DayFractionType
                        ))
            .ToArray();
    }
}
