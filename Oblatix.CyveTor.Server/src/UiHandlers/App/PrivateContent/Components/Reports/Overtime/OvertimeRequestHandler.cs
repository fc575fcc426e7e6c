/*
 * Answers an overtime report request by passing its filters to OvertimeService and reshaping the
 * result into the UI response. Before the call, the grouping code and days-of-week text are
 * converted, and the client's current time, read from the client context, is supplied as a date.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Helpers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overtime;

public class OvertimeRequestHandler : IRequestHandler<OvertimeReportsRequest, OvertimeReportsResponse>
{
    private readonly OvertimeService _overtimeControllerService;
    private readonly IClientContextAccessor _clientContextAccessor;

    public OvertimeRequestHandler(OvertimeService overtimeControllerService, IClientContextAccessor clientContextAccessor)
    {
        _overtimeControllerService = overtimeControllerService;
        _clientContextAccessor = clientContextAccessor;
    }

    public async Task<OvertimeReportsResponse> Handle(OvertimeReportsRequest request, CancellationToken cancellationToken)
    {
        // A null GroupBy is sent as the GroupByUnit whose underlying value is 0.
        var reportOvertime = await _overtimeControllerService.GetOvertimeAsync(
                request.From,
                request.To,
                request.TeamId,
                request.UserIds,
                (Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupByUnit)(request.GroupBy ?? 0),
                AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
                _clientContextAccessor.Context.Time.ToDateOnly(),
                cancellationToken);

        // Rows is mapped only when present, so a null Rows gives a null row array rather than an
        // empty one.
        return new OvertimeReportsResponse(
            reportOvertime.TotalDaysUnder,
            reportOvertime.TotalOvertime,
            reportOvertime.TotalWorkDays,
            reportOvertime.Rows?.Select(OvertimeRowModel.CreateFromModel).ToArray());
    }
}
