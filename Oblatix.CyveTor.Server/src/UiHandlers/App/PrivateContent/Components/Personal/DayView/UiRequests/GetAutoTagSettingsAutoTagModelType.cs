/*
 * Two enums for auto-tag settings requests: four ways an auto tag is applied, and three choices of
 * which items it targets.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public enum GetAutoTagSettingsAutoTagModelType
{
	Regular,
	Absorb,
	Append,
	Prepend,
}

public enum GetAutoTagSettingsAutoTagModelApplyTo
{
	All,
	Selected,
	NotSelected,
}
