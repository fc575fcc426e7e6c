/*
 * Serves the team dashboard's productivity and categories panel. The handler receives a mediator
 * request with a current period, a previous period, an optional team id and user ids. It asks
 * TeamProductivityAndCategoriesReportReader for a team report and maps that report into a response
 * holding a two-period comparison and the top categories. Before the reader is called, the client
 * context's date caps the current period, and a null report yields an empty response.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard
{
    /// <summary>
    /// UserIds arrive as strings and each must parse as an int in the handler; the previous period
    /// is passed on unchanged while the current one may be shortened.
    /// </summary>
    [UiRequest(UiRequestAccess.Client)]
    public record GetTeamDashboardProductivityAndCategoriesRequest(
        DateOnly CurrentPeriodFrom,
        DateOnly CurrentPeriodTo,
        DateOnly PreviousPeriodFrom,
        DateOnly PreviousPeriodTo,
        int? TeamId,
        string[] UserIds)
        : IRequest<GetTeamDashboardProductivityAndCategoriesResponse>;

    public record GetTeamDashboardProductivityAndCategoriesResponse(
        TeamDashboardProductivityAndCategoriesPeriodicalComparisonModel? PeriodicalComparisonData,
        TeamDashboardTopCategoryModel[]? Top3Categories)
    {
        /// <summary>
        /// Both parts are null; returned when the reader yields no report.
        /// </summary>
        public static GetTeamDashboardProductivityAndCategoriesResponse Empty => new(Top3Categories: null, PeriodicalComparisonData: null);
    }
    
    public class GetTeamDashboardProductivityAndCategoriesRequestHandler : IRequestHandler<GetTeamDashboardProductivityAndCategoriesRequest, GetTeamDashboardProductivityAndCategoriesResponse>
    {
        private readonly TeamProductivityAndCategoriesReportReader _teamProductivityAndCategoriesReportReader;
        private readonly IClientContextAccessor _clientContextAccessor;

        public GetTeamDashboardProductivityAndCategoriesRequestHandler(TeamProductivityAndCategoriesReportReader teamProductivityAndCategoriesReportReader,
            IClientContextAccessor clientContextAccessor)
        {
            _teamProductivityAndCategoriesReportReader = teamProductivityAndCategoriesReportReader;
            _clientContextAccessor = clientContextAccessor;
        }

        public async Task<GetTeamDashboardProductivityAndCategoriesResponse> Handle(GetTeamDashboardProductivityAndCategoriesRequest request, CancellationToken cancellationToken)
        {
            // Today's date from the client context, used for the clamp below and also handed to
            // the reader as its first argument.
            var current = _clientContextAccessor.Context.Time.ToDateOnly();
            // Shortens a current period that spans today so it ends today: From 1st, To 31st,
            // today 15th gives 1st..15th. A period starting on or after today keeps its requested
            // end, because the From check is strict.
            var currentPeriodTo = request.CurrentPeriodTo > current && request.CurrentPeriodFrom < current ? current : request.CurrentPeriodTo;
            
            var teamReport = await _teamProductivityAndCategoriesReportReader.GetTeamReport(
                current,
                new Interval<DateOnly>(request.CurrentPeriodFrom, currentPeriodTo),
                new Interval<DateOnly>(request.PreviousPeriodFrom, request.PreviousPeriodTo),
                request.TeamId,
                request.UserIds.Select(int.Parse).ToArray(),
                cancellationToken)
                .ConfigureAwait(false);

            if (teamReport == null)
            {
                return GetTeamDashboardProductivityAndCategoriesResponse.Empty;
            }

            // Both periods go through the same Create, so the current and previous sides share one
            // model shape.
            var PeriodicalComparisonData = teamReport.GetComparison();
            var TeamCurrentPeriodModel = TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel.Create(PeriodicalComparisonData.CurrentPeriod);
            var TeamPreviousPeriodModel = TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriodModel.Create(PeriodicalComparisonData.PreviousPeriod);
            var result = new TeamDashboardProductivityAndCategoriesPeriodicalComparisonModel(TeamCurrentPeriodModel, TeamPreviousPeriodModel);
            
            // The null-conditional keeps a report without categories from throwing; the response
            // then carries the comparison with Top3Categories set to null.
            var Top3Categories = teamReport.GetTop3Categories()?.Select(TeamDashboardTopCategoryModel.Create).ToArray();
            
            return new GetTeamDashboardProductivityAndCategoriesResponse(
                PeriodicalComparisonData: result,
                Top3Categories: Top3Categories);
        }
    }
}
