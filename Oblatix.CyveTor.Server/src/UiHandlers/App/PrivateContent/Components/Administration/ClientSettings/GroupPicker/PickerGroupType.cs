/*
 * Kinds of group that the client settings group picker offers: application, document or web site.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

public enum PickerGroupType
{
	Application,
	Document,
	WebSite,
}
