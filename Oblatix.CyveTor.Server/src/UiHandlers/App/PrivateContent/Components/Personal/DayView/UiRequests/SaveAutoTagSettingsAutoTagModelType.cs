/*
 * The four auto-tag modes and three apply-to targets once more, used here for requests that save
 * auto-tag settings.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public enum SaveAutoTagSettingsAutoTagModelType
{
	Regular,
	Absorb,
	Append,
	Prepend,
}

public enum SaveAutoTagSettingsAutoTagModelApplyTo
{
	All,
	Selected,
	NotSelected,
}
