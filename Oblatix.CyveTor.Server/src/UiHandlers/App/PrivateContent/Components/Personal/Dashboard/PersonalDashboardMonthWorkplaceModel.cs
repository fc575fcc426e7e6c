/*
 * Holds the month's office and remote shares as whole percentages for the dashboard.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardMonthWorkplaceModel(
    int OfficePct,
    int RemotePct
);
