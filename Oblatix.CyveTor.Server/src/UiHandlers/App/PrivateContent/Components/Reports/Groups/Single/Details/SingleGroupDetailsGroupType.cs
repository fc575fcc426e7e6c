/*
 * Group type for single group details; Application, with value 1, is its only member.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public enum SingleGroupDetailsGroupType
{
	Application = 1,
}
