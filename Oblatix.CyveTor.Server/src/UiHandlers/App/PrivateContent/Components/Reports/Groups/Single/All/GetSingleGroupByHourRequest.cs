/*
 * Login-only request for one group's usage split by hour. It carries a date range, a group type,
 * comma-separated group keys, and user, team, weekday and hour filters.
 */
using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    [UiRequest(UiRequestAccess.RequireLogin)]
    public record GetSingleGroupByHourRequest(
        DateOnly From,
        DateOnly To,
        int Type,
        string GroupKeys,
        string[] UserIds,
        int? TeamId,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetSingleGroupByHourResponse>;
}
