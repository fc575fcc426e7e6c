/*
 * Response for the productivity and categories dashboard, with a shared empty instance whose both
 * parts are null, returned when no report exists.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record GetPersonalDashboardProductivityAndCategoriesResponse(PersonalDashboardTodayProductivityModel TodayProductivity, PersonalDashboardProductivityAndCategoriesMonthlyComparisonModel MonthlyComparisonData)
{
    public static GetPersonalDashboardProductivityAndCategoriesResponse Empty = 
        new GetPersonalDashboardProductivityAndCategoriesResponse(
            TodayProductivity: null,
            MonthlyComparisonData: null
        );
}
