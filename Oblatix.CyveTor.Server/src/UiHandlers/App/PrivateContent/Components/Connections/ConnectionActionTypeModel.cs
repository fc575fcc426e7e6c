/*
 * Five actions a connection can trigger in the UI: redirect, redirect in a new tab, GET, POST, or
 * refresh.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

public enum ConnectionActionTypeModel
{
	Redirect,
	RedirectNewTab,
	Get,
	Post,
	Refresh,
}
