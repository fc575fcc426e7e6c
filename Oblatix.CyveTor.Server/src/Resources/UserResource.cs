/*
 * Copies a ServerUser's id, username and display name into a response object; a null user gives
 * null.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Resources
{
    public class UserResource
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }

        public static UserResource Create(ServerUser user)
        {
            if (user == null)
            {
                return null;
            }

            return new UserResource
            {
                UserId = user.UserId,
                Username = user.Username,
                DisplayName = user.DisplayName,
            };
        }
    }
}
