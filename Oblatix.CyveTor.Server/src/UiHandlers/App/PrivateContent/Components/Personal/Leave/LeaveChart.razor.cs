/*
 * Immutable records that carry leave chart data. There is one item per date, with its day type,
 * leave types with user names and approval status. Each leave type also gets a header row, which
 * totals its days and splits them into workdays, work-free days and weekend days.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Microsoft.AspNetCore.Components;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;


namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record LeaveChartModelItem(
	DateOnly Date,
	DayWorkTypeInfoViewModel? DayType,
	PersonalLeaveChartLeaveTypeWithUsernames[]? LeaveTypesWithUsers,
	LeaveApprovalStatusModel? LeaveApproved
	);

public record LeaveChartHeaderItem(
	LeaveChartLeaveTypeModel Type,
	int TotalDays,
	int TotalWorkdays,
	int TotalWorkFreeDays,
	int TotalWeekendsDays
	);

public record LeaveChartLeaveTypeModel(
	int Id,
	string Name,
	string Color,
	string SpecialType,
	bool IsEditable
	);
