/*
 * Login-only request for one group's usage over time. It carries the same filters as the by-hour
 * request, plus an optional result count and an integer GroupByUnit that is passed on to the
 * service.
 */
using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    [UiRequest(UiRequestAccess.RequireLogin)]
    public record GetSingleGroupByTimeRequest(
        DateOnly From,
        DateOnly To,
        int Type,
        string GroupKeys,
        int? MaxResultCount,
        string[] UserIds,
        int? TeamId,
        int GroupByUnit,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetSingleGroupByTimeResponse>;
}
