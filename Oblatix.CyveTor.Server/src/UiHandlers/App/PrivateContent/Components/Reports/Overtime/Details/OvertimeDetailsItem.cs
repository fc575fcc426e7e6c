/*
 * One day's overtime view row: the date, day type and leave type as view models, plus start, end,
 * worked, expected and overtime values, each nullable.
 */
using System;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime.Details;

public record OvertimeDetailsItem(
    DateTime Date,
    DayWorkTypeInfoViewModel DayType,
    LeaveTypeWithTranslatedName LeaveType,
    int? StartTime,
    int? EndTime,
    int? WorkTime,
    int? ExpectedWorkTime,
    int? Overtime);
