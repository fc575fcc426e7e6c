/*
 * Says whether a productivity setting is assigned to a user or to a team.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public enum AssigneeTypeModel
{
	User,
	Team
}
