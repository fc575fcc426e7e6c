/*
 * Answers a usage report request by passing its filters to UsageControllerService, taking the
 * single view model it returns, and converting that model's grid, chart and details data into the
 * handler's own response types.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageResponse(
	int? AverageActiveTime,
	int? AverageAwayTime,
	double? AvgInterruptions,
	UsageHandlerGridData UsageGridData,
	UsageHandlerChartData UsageChartData,
	UsageHandlerDetailsGridData UsageDetailsGridData);

public class UsageRequestHandler(UsageControllerService usageControllerService)
	: IRequestHandler<UsageRequest, UsageResponse>
{
	public async Task<UsageResponse> Handle(UsageRequest request, CancellationToken cancellationToken)
	{
		// GroupBy is cast to GroupByUnit twice: once as the grouping unit and once to decide
		// whether leave types are included. AnalyticsService parses the day and hour strings
		// before the call.
		var usageViewModels = await usageControllerService.GetUsageViewModelAsync(
			request.From,
			request.To,
			request.TeamId,
			request.UserIds,
			(GroupByUnit)request.GroupBy,
			AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
			AnalyticsService.ParseHoursOfDays(request.HoursOfDay),
			false,
			IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit)request.GroupBy),
			cancellationToken);

		// Single throws unless the returned dictionary holds exactly one entry, so this handler
		// relies on one view model per request.
		var usageViewModel = usageViewModels.Values.Single();

		var result = new UsageResponse(
			usageViewModel.AverageActiveTime,
			usageViewModel.AverageAwayTime,
			usageViewModel.AvgInterruptions,
			UsageHandlerGridData.CreateFromResult(usageViewModel.UsageGridData),
			UsageHandlerChartData.CreateFromResult(usageViewModel.UsageChartData),
			UsageHandlerDetailsGridData.CreateFromResult(usageViewModel.UsageDetailsGridData)
		);
		return result;
	}
}
