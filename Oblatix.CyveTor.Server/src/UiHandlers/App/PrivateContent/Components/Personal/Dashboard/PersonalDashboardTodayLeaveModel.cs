/*
 * Carries the name and description of a leave shown for today.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayLeaveModel(
    string Name,
    string Description
);
