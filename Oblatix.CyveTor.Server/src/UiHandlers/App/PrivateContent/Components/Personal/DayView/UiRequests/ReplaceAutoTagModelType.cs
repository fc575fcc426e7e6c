/*
 * The same four auto-tag modes and three apply-to targets, used here for requests that replace an
 * auto tag.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public enum ReplaceAutoTagModelType
{
	Regular,
	Absorb,
	Append,
	Prepend,
}

public enum ReplaceAutoTagModelApplyTo
{
	All,
	Selected,
	NotSelected,
}
