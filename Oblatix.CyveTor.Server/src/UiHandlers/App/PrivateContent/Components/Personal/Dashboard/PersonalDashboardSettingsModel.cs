/*
 * Three flags telling the dashboard whether productivity, categories and workplaces are set up.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardSettingsModel(
    bool IsProductivityDefined,
    bool IsCategoriesDefined,
    bool IsWorkplacesEnabled
);
