/*
 * Builds the productivity and categories part of the personal dashboard for the current user and
 * one requested date. It computes the data interval and month ranges the same way as the day work
 * summary handler, from the same four section models, and passes them to the productivity and
 * categories report reader. A missing report returns the shared empty response. Otherwise the
 * response holds today's productivity and a two-month comparison that includes top categories.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public class GetPersonalDashboardProductivityAndCategoriesRequestHandler
    (
        IUserAccessor userAccessor, 
        PersonalProductivityAndCategoriesReportReader personalProductivityAndCategoriesReportReader,
        PersonalReportSettingsReader settingsReader
    ) : IRequestHandler<GetPersonalDashboardProductivityAndCategoriesRequest, GetPersonalDashboardProductivityAndCategoriesResponse>
{
    public async Task<GetPersonalDashboardProductivityAndCategoriesResponse> Handle(GetPersonalDashboardProductivityAndCategoriesRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsReader.GetAsync(userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        
        // The interval also spans the untagged time and work history ranges, although neither
        // section is built here, so this reader receives the same interval as the day work summary
        // request for the same date and first day of week.
        var dataInterval = IntervalExtensions.GetSpan(new[]
        {
            PersonalDashboardTodayModel.GetDataDateInterval(request.Date, settings.FirstDayOfWeek),
            PersonalDashboardDayWorkSummaryMonthlyComparisonModel.GetDataDateInterval(request.Date),
            PersonalDashboardUntaggedTimeModel.GetDataDateInterval(request.Date),
            PersonalDashboardWorkHistoryModel.GetDataDateInterval(request.Date)
        });
        
        var currentMonthInterval = new Interval<DateOnly>(request.Date.MonthStart(), request.Date);
        var previousMonthInterval = new Interval<DateOnly>(request.Date.AddMonths(-1).MonthStart(), request.Date.AddMonths(-1).MonthEnd());
        
        var report = await personalProductivityAndCategoriesReportReader.GetAsync(userAccessor.User.UserId, request.Date, currentMonthInterval, previousMonthInterval, dataInterval, cancellationToken).ConfigureAwait(false);
        if (report == null)
        {
            return GetPersonalDashboardProductivityAndCategoriesResponse.Empty;
        }
        
        var today = report.GetTodayProductivity();
        var comparison = report.GetComparisonData();
        // The categories comparison may be null, and the null-conditional reads then pass null top
        // categories to both month models, while the productivity comparison still fills them.
        var categoriesComparison = report.GetCategoriesComparison();
        
        var monthlyComparison =
            new PersonalDashboardProductivityAndCategoriesMonthlyComparisonModel(
                PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel.Create(comparison.CurrentComparisonRange, categoriesComparison?.CurrentMonthTopCategories),
                PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel.Create(comparison.PreviousComparisonRange, categoriesComparison?.PreviousMonthTopCategories)
            );

        // Today's productivity is optional: without it, the response still carries the monthly
        // comparison but sends null for the today part.
        return new GetPersonalDashboardProductivityAndCategoriesResponse(
            TodayProductivity: today is not null ? new PersonalDashboardTodayProductivityModel(
                ProductivityPctToday: today.ProductivityPctToday,
                ProductivityPctPreviousWorkDay: today.ProductivityPctPreviousWorkDay
            ) : null,
            MonthlyComparisonData: monthlyComparison
        );
    }
}
