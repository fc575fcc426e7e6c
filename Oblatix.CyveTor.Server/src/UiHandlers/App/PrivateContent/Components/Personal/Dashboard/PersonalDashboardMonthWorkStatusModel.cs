/*
 * Splits a month's days into counts at work, on leave and missing data.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardMonthWorkStatusModel(
    int AtWorkDays,
    int OnLeaveDays,
    int MissingDataDays
);
