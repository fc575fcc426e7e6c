/*
 * Mediator request for the usage details report, gated by a UiRequest attribute; it carries the
 * date range, an optional team, user ids, grouping and day and hour filters.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

[UiRequest(UiRequestAccess.UserDetails)]
public record UsageDetailsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int? GroupBy,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<UsageDetailsResponse>;
