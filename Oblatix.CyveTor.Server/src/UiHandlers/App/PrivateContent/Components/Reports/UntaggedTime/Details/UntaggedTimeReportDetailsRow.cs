/*
 * Describes one dated row of the untagged-time details, holding the day's duration and untagged
 * time; its DayType and LeaveType may each be null.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public record UntaggedTimeReportDetailsRow(DateOnly Date, DayWorkTypeInfoViewModel? DayType, LeaveTypeWithTranslatedName? LeaveType, double DayDuration, double UntaggedTime);
