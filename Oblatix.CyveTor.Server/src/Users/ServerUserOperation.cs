/*
 * Nine operations that can be allowed on a server user; IUserService returns them as sets for each
 * user.
 */
namespace Oblatix.CyveTor.Server.Users;

public enum ServerUserOperation
{
	ResetPassword,
	Activate,
	Rename,
	ChangeEmail,
	UserDetailsFromAD,
	SetPrimaryTeam,
	Archive,
	Unarchive,
	Delete,
}
