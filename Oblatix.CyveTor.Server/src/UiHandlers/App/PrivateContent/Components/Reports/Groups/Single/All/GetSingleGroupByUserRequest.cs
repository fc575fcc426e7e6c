/*
 * Carries a private UI report request: a date range, group type code, comma-separated group keys,
 * optional result cap, user and team filters, grouping unit, weekdays and hours.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

[UiRequest(UiRequestAccess.Private)]
public record GetSingleGroupByUserRequest(DateOnly From, DateOnly To, int Type, string GroupKeys, int? MaxResultCount,
	string[] UserIds, int? TeamId, int GroupByUnit, string DaysOfWeek, string HoursOfDay) : IRequest<GetSingleGroupByUserResponse>;
