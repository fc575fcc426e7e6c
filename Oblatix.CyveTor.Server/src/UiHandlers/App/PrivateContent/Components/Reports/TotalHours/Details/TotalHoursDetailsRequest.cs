/*
 * Carries the date range, team, user ids, grouping and weekday text for a total-hours details
 * query answered with TotalHoursDetailsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours.Details;

[UiRequest]
public record TotalHoursDetailsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int? GroupBy,
    string? DaysOfWeek
) : IRequest<TotalHoursDetailsResponse>;
