/*
 * Section that a favorite link points to: administration or reports.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;

public enum FavoriteLinkType
{
	Administration,
	Reports,
}
