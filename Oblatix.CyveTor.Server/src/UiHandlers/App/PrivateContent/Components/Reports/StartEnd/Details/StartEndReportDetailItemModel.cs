/*
 * Carries one dated row of the start/end report details for the UI.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

/// <summary>
/// Every time field is nullable, so a day can lack any of them.
/// </summary>
public record StartEndReportDetailItemModel(
    DateTime Date,
    WorkDay.DayWorkTypeInfoViewModel DayType,
    LeaveTypeWithTranslatedName LeaveType,
    int? StartTime,
    int? EndTime,
    int? AverageActiveTime,
    int? Duration,
    int? ExpectedDuration,
    int? DurationDiff,
    int? ExpectedStartTime,
    int? ExpectedEndTime
);
