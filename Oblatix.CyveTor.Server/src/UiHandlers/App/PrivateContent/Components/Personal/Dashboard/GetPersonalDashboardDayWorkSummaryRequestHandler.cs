/*
 * Builds the personal dashboard's day work summary for the current user and one requested date.
 * User report settings are read first, because the first day of the week shapes the today
 * section's date range. One data interval is then widened over what every section needs, and a
 * single report is loaded for it. Each section is cut from that one report, and feature flags are
 * attached before returning. A missing report returns the shared empty response instead.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Workplaces.Settings;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public class GetPersonalDashboardDayWorkSummaryRequestHandler
    (
        IUserAccessor userAccessor, 
        PersonalReportSettingsReader settingsReader,
        PersonalDayWorkSummaryReportReader personalDayWorkSummaryReportReader,
        ProductivityAssignmentsReader productivityAssignmentsReader,
        GlobalAppSettings globalAppSettings
    ) : IRequestHandler<GetPersonalDayWorkSummaryDashboardRequest, GetPersonalDayWorkSummaryDashboardResponse>
{
    public async Task<GetPersonalDayWorkSummaryDashboardResponse> Handle(GetPersonalDayWorkSummaryDashboardRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsReader.GetAsync(userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        
        // Each section model names the dates it needs, and GetSpan folds the four ranges into one
        // interval, so the single reader call below has data for every section built from the
        // report.
        var dataInterval = IntervalExtensions.GetSpan(new[]
        {
            PersonalDashboardTodayModel.GetDataDateInterval(request.Date, settings.FirstDayOfWeek),
            PersonalDashboardDayWorkSummaryMonthlyComparisonModel.GetDataDateInterval(request.Date),
            PersonalDashboardUntaggedTimeModel.GetDataDateInterval(request.Date),
            PersonalDashboardWorkHistoryModel.GetDataDateInterval(request.Date)
        });
        
        // The current range is partial and ends at the requested date: a request for the 10th
        // gives days 1 to 10, while the previous range covers the whole prior month.
        var currentMonthInterval = new Interval<DateOnly>(request.Date.MonthStart(), request.Date);
        // AddMonths(-1) clamps to the prior month's last valid day, so a request on the 31st after
        // a 30-day month shifts to the 30th and still lands in the previous month before
        // MonthStart and MonthEnd are applied.
        var previousMonthInterval = new Interval<DateOnly>(request.Date.AddMonths(-1).MonthStart(), request.Date.AddMonths(-1).MonthEnd());
        
        var report = await personalDayWorkSummaryReportReader.GetAsync(userAccessor.User.UserId, request.Date, currentMonthInterval, previousMonthInterval, dataInterval, cancellationToken).ConfigureAwait(false);
        // No report means nothing to show, and the empty response still carries a settings model
        // with every flag false.
        if (report == null)
        {
            return GetPersonalDayWorkSummaryDashboardResponse.Empty;
        }
        
        var userLeave = report.GetUpcomingUserLeave();
        var today = report.GetTodayDaySummary();
        var overtime = report.GetWeekMonthOvertimeBalance();
        
        var todayModel =
            new PersonalDashboardTodayModel(
                PersonalDashboardTodayWorkTimeModel.Create(today),
                new PersonalDashboardTodayOvertimeBalanceModel(
                    overtime.WeeklyOvertimeBalance, 
                    overtime.MonthlyOvertimeBalance
                ),
                userLeave != null
                    ? new PersonalDashboardTodayLeaveModel(
                        Name: userLeave.Name, 
                        Description: userLeave.Description
                    )
                    : null
            );
        
        var comparison = report.GetComparisonData();
        
        var monthlyComparison =
            new PersonalDashboardDayWorkSummaryMonthlyComparisonModel(
                PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel.Create(comparison.CurrentComparisonRange),
                PersonalDashboardDayWorkSummaryMonthlyComparisonMonthModel.Create(comparison.PreviousComparisonRange)
            );
        
        var untagged = PersonalDashboardUntaggedTimeModel.Create(report.GetUntaggedTimeForLast3Months());
        var workHistory = PersonalDashboardWorkHistoryModel.Create(report.GetWorkHistoryForTheLast3Months());

        // Productivity and categories flags come from the global assignments, not from the user's
        // report, and are read only once a report exists; the workplace flag comes from a snapshot
        // of the global app settings.
        var productivityAndCategoriesSettings = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        var settingsModel = new PersonalDashboardSettingsModel(
            productivityAndCategoriesSettings.IsProductivityDefined,
            productivityAndCategoriesSettings.IsCategoriesDefined,
            globalAppSettings
                .GetSnapshot()
                .GetWorkplaceEnabled()
        );

        return new GetPersonalDayWorkSummaryDashboardResponse(
            TodayData: todayModel,
            MonthlyComparisonData: monthlyComparison,
            UntaggedTimeData: untagged,
            WorkHistoryData: workHistory,
            Settings: settingsModel
        );
    }
}
