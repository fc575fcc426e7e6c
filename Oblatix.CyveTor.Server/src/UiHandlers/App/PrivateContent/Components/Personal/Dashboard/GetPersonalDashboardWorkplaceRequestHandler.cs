/*
 * Answers a dashboard request for the current user's workplace data by comparing the current month
 * so far with the whole previous month. Handle builds both date ranges from the requested date and
 * passes them, with the user id from the user accessor, to the report reader. It then turns the
 * report's two comparison ranges into month models. When the reader returns null, the shared Empty
 * response, whose comparison data is null, goes back instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    [UiRequest(UiRequestAccess.PersonalContent)]
    public record GetPersonalDashboardWorkplaceRequest(DateOnly Date) : IRequest<GetPersonalDashboardWorkplaceResponse>;


    public record GetPersonalDashboardWorkplaceResponse(PersonalDashboardWorkplaceMonthlyComparisonModel? MonthlyComparisonData = null)
    {
        public static GetPersonalDashboardWorkplaceResponse Empty = new GetPersonalDashboardWorkplaceResponse();
    }
    
    public class GetPersonalDashboardWorkplaceRequestHandler : IRequestHandler<GetPersonalDashboardWorkplaceRequest, GetPersonalDashboardWorkplaceResponse>
    {
        private readonly IUserAccessor _userAccessor;
        private readonly PersonalWorkplaceReportReader _personalWorkplaceReportReader;

        public GetPersonalDashboardWorkplaceRequestHandler(IUserAccessor userAccessor, PersonalWorkplaceReportReader personalWorkplaceReportReader)
        {
            _userAccessor = userAccessor;
            _personalWorkplaceReportReader = personalWorkplaceReportReader;
        }

        public async Task<GetPersonalDashboardWorkplaceResponse> Handle(GetPersonalDashboardWorkplaceRequest request, CancellationToken cancellationToken)
        {
            // The current range ends at the requested date rather than at month end, so a request
            // for the 15th covers the 1st through the 15th of that month.
            var currentMonthRange = new Interval<DateOnly>(request.Date.MonthStart(), request.Date);
            // The previous month is taken whole from start to end. DateOnly.AddMonths clamps to
            // the last valid day, so a request on the 31st still lands inside the shorter previous
            // month before its bounds are taken.
            var previousMonthRange = new Interval<DateOnly>(request.Date.AddMonths(-1).MonthStart(), request.Date.AddMonths(-1).MonthEnd());
            var report = await _personalWorkplaceReportReader.GetAsync(_userAccessor.User.UserId, request.Date, currentMonthRange, previousMonthRange, cancellationToken).ConfigureAwait(false);
            // A null report means there is nothing to compare, and the response carries no
            // comparison data.
            if (report == null)
                return GetPersonalDashboardWorkplaceResponse.Empty;

            var comparisonData = report.GetComparisonData();

            var monthlyComparisonData = new PersonalDashboardWorkplaceMonthlyComparisonModel(PersonalDashboardWorkplaceMonthlyComparisonMonthModel.Create(comparisonData.CurrentComparisonRange), PersonalDashboardWorkplaceMonthlyComparisonMonthModel.Create(comparisonData.PreviousComparisonRange));

            return new GetPersonalDashboardWorkplaceResponse(monthlyComparisonData);
        }
    }
}
