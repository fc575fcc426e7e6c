using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// Represents a request to fetch <see cref="StartEndReportItem">Start and End report items</see>
/// </summary>
/// <param name="From">The range start date</param>
/// <param name="To">The range end date</param>
/// <param name="TeamId">The Team Id</param>
/// <param name="UserIds">List of user ids to report</param>
/// <param name="GroupBy">How dates are grouped</param>
/// <param name="DaysOfWeek">Selected days of week</param>
[UiRequest(UiRequestAccess.Invoked)]
public record StartEndReportsRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string? [] UserIds,
    int GroupBy,
    string? DaysOfWeek
) : IRequest<StartEndReportsResponse>
{
}
