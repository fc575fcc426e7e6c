/*
 * String constants for the two workplace locations, Office and Remote.
 */
namespace Oblatix.CyveTor.Server.Workplaces;

public static class WorkplaceLocations
{
	public const string Office = "Office";
	public const string Remote = "Remote";
}
