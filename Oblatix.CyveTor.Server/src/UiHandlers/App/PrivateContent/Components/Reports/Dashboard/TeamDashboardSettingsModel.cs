/*
 * Carries three flags telling the team dashboard which settings are defined or enabled.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardSettingsModel(
	bool IsProductivityDefined,
	bool IsCategoriesDefined,
	bool IsWorkplacesEnabled);
