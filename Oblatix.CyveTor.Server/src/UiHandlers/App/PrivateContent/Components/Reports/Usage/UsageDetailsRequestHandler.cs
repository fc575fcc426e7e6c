/*
 * Answers a usage details request from the UI with averages, grid, chart and details data. It asks
 * UsageControllerService for usage data with no grouping, after parsing the request's day-of-week
 * and hour-of-day text. It then splits the one summary that comes back into UsageDetailsResponse,
 * converting each data part through its own CreateFromResult factory.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public class UsageDetailsRequestHandler : IRequestHandler<UsageDetailsRequest, UsageDetailsResponse>
{
    private readonly UsageControllerService _usageControllerService;

    public UsageDetailsRequestHandler(UsageControllerService usageControllerService)
    {
        _usageControllerService = usageControllerService;
    }

    public async Task<UsageDetailsResponse> Handle(UsageDetailsRequest request, CancellationToken cancellationToken)
    {
        // Grouping is fixed to GroupByUnit.None here, so request.GroupBy only decides, through
        // IncludeLeaveHelper, whether leave types are included.
        var summaries = await _usageControllerService.GetUsageViewModelAsync(request.From, request.To, request.TeamId,
            request.UserIds, GroupByUnit.None,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            AnalyticsService.ParseHoursOfDays(request.HoursOfDay),
            true, IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit?)request.GroupBy), cancellationToken);

        // Single throws unless the returned dictionary holds exactly one summary.
        var summary = summaries.Values.Single();

        return new UsageDetailsResponse(
            summary.AverageActiveTime,
            summary.AverageAwayTime,
            summary.AvgInterruptions,
            UsageHandlerGridData.CreateFromResult(summary.UsageGridData),
            UsageHandlerChartData.CreateFromResult(summary.UsageChartData),
            UsageHandlerDetailsGridData.CreateFromResult(summary.UsageDetailsGridData));
    }
}
