/*
 * Serves the team dashboard's workplace panel with the same flow as the productivity handler. It
 * caps the current period at the client context's date, parses the user ids, asks
 * TeamWorkplaceReportReader for a team report and wraps a current-versus-previous comparison in
 * the response. A null report returns Empty, whose comparison is null.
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
    [UiRequest(UiRequestAccess.Client)]
    public record GetTeamDashboardWorkplaceRequest(
        DateOnly CurrentPeriodFrom,
        DateOnly CurrentPeriodTo,
        DateOnly PreviousPeriodFrom,
        DateOnly PreviousPeriodTo,
        int? TeamId,
        string[] UserIds)
        : IRequest<GetTeamDashboardWorkplaceResponse>;

    /// <summary>
    /// The comparison defaults to null, so Empty and a parameterless new() build equal values.
    /// </summary>
    public record GetTeamDashboardWorkplaceResponse(
        TeamDashboardWorkplacePeriodicalComparisonModel? PeriodicalComparisonData = null)
    {
        public static GetTeamDashboardWorkplaceResponse Empty => new(PeriodicalComparisonData: null);
    }
    
    public class GetTeamDashboardWorkplaceRequestHandler : IRequestHandler<GetTeamDashboardWorkplaceRequest, GetTeamDashboardWorkplaceResponse>
    {
        private readonly TeamWorkplaceReportReader _teamWorkplaceReportReader;
        private readonly IClientContextAccessor _clientContextAccessor;

        public GetTeamDashboardWorkplaceRequestHandler(TeamWorkplaceReportReader teamWorkplaceReportReader,
            IClientContextAccessor clientContextAccessor)
        {
            _teamWorkplaceReportReader = teamWorkplaceReportReader;
            _clientContextAccessor = clientContextAccessor;
        }

        public async Task<GetTeamDashboardWorkplaceResponse> Handle(GetTeamDashboardWorkplaceRequest request, CancellationToken cancellationToken)
        {
            var current = _clientContextAccessor.Context.Time.ToDateOnly();
            // Only a current period that starts before today and ends after it is cut to end
            // today; e.g. 10th..20th with today 12th becomes 10th..12th, while a period starting
            // today keeps its end.
            var currentPeriodTo = request.CurrentPeriodTo > current && request.CurrentPeriodFrom < current ? current : request.CurrentPeriodTo;
            
            var teamReport = await _teamWorkplaceReportReader.GetTeamReport(current,
                new Interval<DateOnly>(request.CurrentPeriodFrom, currentPeriodTo),
                new Interval<DateOnly>(request.PreviousPeriodFrom, request.PreviousPeriodTo),
                request.TeamId,
                request.UserIds.Select(int.Parse).ToArray(),
                cancellationToken)
                .ConfigureAwait(false);
            
            // No report means no comparison; the caller gets Empty rather than an exception.
            if (teamReport == null)
            {
                return GetTeamDashboardWorkplaceResponse.Empty;
            }
            
            // Only the comparison is used here; each period is converted separately and the two
            // are paired as current then previous.
            var PeriodicalComparisonData = teamReport.GetComparison();
            var TeamCurrentPeriodModel = TeamDashboardWorkplacePeriodicalComparisonPeriodModel.Create(PeriodicalComparisonData.CurrentPeriod);
            var TeamPreviousPeriodModel = TeamDashboardWorkplacePeriodicalComparisonPeriodModel.Create(PeriodicalComparisonData.PreviousPeriod);
            var result = new TeamDashboardWorkplacePeriodicalComparisonModel(TeamCurrentPeriodModel, TeamPreviousPeriodModel);
            
            return new GetTeamDashboardWorkplaceResponse(result);
        }
    }
}
