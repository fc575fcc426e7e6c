/*
 * Says whether a custom work time setting belongs to a single user or to a team.
 */
namespace Oblatix.CyveTor.Server.Settings;

public enum CustomWorkTimeSettingsOwnerType
{
	User,
	Team,
}
