/*
 * Serves start/end report requests through the mediator. The request's date range, team, user
 * list, grouping and day-of-week filter go to StartEndService.GetAsync, and the rows and header it
 * returns are copied into the response shape. No figures are computed here; every value comes from
 * the service.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// One group's row as returned to the caller; nullable figures stay null when the service supplies
/// none.
/// </summary>
public record StartEndReportItem(
    string GroupId,
    string GroupName,
    int? AverageStartTime,
    int? AverageEndTime,
    int? AverageActiveTime,
    int? AverageAwayTime,
    int? Duration,
    int? ExpectedDuration,
    int? DaysEarlyLeave,
    int? DaysLateForWork,
    int? ExpectedStartTime,
    int? ExpectedEndTime,
    bool DataExists) {
}

public class StartEndReportsRequestHandler : IRequestHandler<StartEndReportsRequest, StartEndReportsResponse> {
    readonly StartEndService _startEndControllerService;

    public StartEndReportsRequestHandler(StartEndService startEndControllerService) {
        _startEndControllerService = startEndControllerService;
    }

    public async Task<StartEndReportsResponse> Handle(StartEndReportsRequest request, CancellationToken cancellationToken) {
        // The GroupBy cast maps by number, so the request's numbering must match GroupByUnit; C#
        // accepts undefined numbers here.
        var result = await _startEndControllerService.GetAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            (GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            cancellationToken);

        // One output item per service row, in the service's order.
        var items_ = result.Items.Select(x => new StartEndReportItem(
            x.GroupId,
            x.GroupName,
            x.AverageStartTime,
            x.AverageEndTime,
            x.AverageActiveTime,
            x.AverageAwayTime,
            x.Duration,
            x.ExpectedDuration,
            x.DaysEarlyLeave,
            x.DaysLateForWork,
            x.ExpectedStartTime,
            x.ExpectedEndTime,
            x.DataExists
            )).ToArray();

        // The header is converted apart from the rows.
        return new StartEndReportsResponse(items_, StartEndReportHeaderModel.CreateFromResult(result.Header));
    }
}
