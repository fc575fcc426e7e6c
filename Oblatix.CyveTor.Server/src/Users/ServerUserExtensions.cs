using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
	public static class ServerUserExtensions
	{
		/// <summary>
		/// Only CyveTor-type users use their email address as the username.
		/// </summary>
		public static bool IsUsernameMail(this ServerUser user)
		{
            return user.UserType == "CyveTor";
        }
	}
}
