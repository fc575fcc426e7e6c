/*
 * Describes one top usage category for the month, with name, color and percentage.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardMonthTopCategoryModel(
    string Name,
    string Color,
    int UsagePct
);
