/*
 * Carries a usage report's parameters (a date range, team, users, a grouping code, and day and
 * hour filters as strings) and is answered with a UsageResponse.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

[UiRequest(UiRequestAccess.App)]
public record UsageRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int GroupBy,
    string DaysOfWeek,
    string HoursOfDay
) : IRequest<UsageResponse>;
