/*
 * UI model of a productivity rating; the explicit values 0, 1 and 2 pin each name to its number
 * even if the members are reordered.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public enum ProductivityTypeModel
{
	Ignore = 0,
	Productive = 1,
	Unproductive = 2,
}
