/*
 * Response for the day work summary dashboard. The shared empty instance, returned when no report
 * exists, nulls every data section but keeps a non-null settings model. In the handler's argument
 * order, that model sets productivity, categories and workplace all to false.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record GetPersonalDayWorkSummaryDashboardResponse(PersonalDashboardTodayModel TodayData, PersonalDashboardDayWorkSummaryMonthlyComparisonModel MonthlyComparisonData, PersonalDashboardUntaggedTimeModel UntaggedTimeData, PersonalDashboardWorkHistoryModel WorkHistoryData, PersonalDashboardSettingsModel Settings)
{
    public static GetPersonalDayWorkSummaryDashboardResponse Empty = 
        new GetPersonalDayWorkSummaryDashboardResponse(
            TodayData: null,
            MonthlyComparisonData: null,
            UntaggedTimeData: null,
            WorkHistoryData: null,
            Settings: new PersonalDashboardSettingsModel(
                false, 
                false, 
                false)
        );
}
