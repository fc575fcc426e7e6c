/*
 * Holds one day of the total-hours details: its date, summed work time or null, day work type, and
 * optional leave type.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours.Details;

public record TotalHoursDetailsItem(
    DateOnly Date,
    int? TotalWorkTime,
    DayWorkTypeInfoViewModel DayType,
    LeaveTypeWithTranslatedName? LeaveType
);
