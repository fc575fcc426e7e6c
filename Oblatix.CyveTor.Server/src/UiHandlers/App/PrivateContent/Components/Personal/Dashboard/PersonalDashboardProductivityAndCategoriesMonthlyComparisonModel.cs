/*
 * Pairs the current month's productivity and categories model with the previous month's model for
 * comparison.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardProductivityAndCategoriesMonthlyComparisonModel(PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel ThisMonth, PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel PreviousMonth);
