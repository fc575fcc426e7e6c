/*
 * Holds two counts of days in a month that broke the start-time or end-time rules.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardMonthStartEndViolationsModel(
    int StartTimeViolationDays,
    int EndTimeViolationDays
);
