/*
 * Answers a start/end report details request by asking the start/end service for details over one
 * single-total group. It then maps the returned header and per-day items into UI models.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

public class StartEndReportDetailsRequestHandler(StartEndService startEndControllerService)
    : IRequestHandler<StartEndReportDetailsRequest, StartEndReportDetailsResponse>
{
    public async Task<StartEndReportDetailsResponse> Handle(
        StartEndReportDetailsRequest request,
        CancellationToken cancellationToken
    )
    {
        // SingleTotal grouping is passed whatever the request says; the request's GroupBy, cast to
        // a nullable GroupByUnit, only decides whether leave types are included.
        var result = await startEndControllerService.GetDetailsAsync(
            request.From,
            request.To,
            request.TeamId,
            request.UserIds,
            GroupByUnit.SingleTotal,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
            IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit?)request.GroupBy),
            cancellationToken
        );

        // Single throws unless the result holds exactly one value.
        var response = result.Values.Single();

        return new StartEndReportDetailsResponse(
            response.Items?.Select(x => new StartEndReportDetailItemModel(
                    x.Date,
                    new DayWorkTypeInfoViewModel(
                        x.DayType.Type.ToDayWorkTypeModel(),
                        x.DayType.Name
                    ),
                    LeaveTypeWithTranslatedName.Create(x.LeaveType),
                    x.StartTime,
                    x.EndTime,
                    x.AverageActiveTime,
                    x.Duration,
                    x.ExpectedDuration,
                    x.DurationDiff,
                    x.ExpectedStartTime,
                    x.ExpectedEndTime
                ))
                .ToArray(),
            StartEndReportDetailsHeaderModel.CreateFromResult(response.Header)
        );
    }
}
