/*
 * Holds today's and the previous work day's productivity percentages for the dashboard.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayProductivityModel(int ProductivityPctToday, int ProductivityPctPreviousWorkDay);
