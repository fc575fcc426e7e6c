/*
 * Defines a personal-access request for calendar chart data between two dates, answered with
 * arrays of leaves, users and day info.
 */
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

[UiRequest(UiRequestAccess.Personal)]
public record GetCalendarChartRequest(DateOnly From, DateOnly To)
	: IRequest<GetCalendarChartResponse>;

public record GetCalendarChartResponse(
	CalendarChartLeaveModel[] Leaves,
	CalendarChartUserModel[] Users,
	CalendarChartDayInfoModel[] DateInfoItems);
