/*
 * Holds a user's id, username and display name for leave reports; Create fills these three values
 * from a ServerUser.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models
{
    public record LeaveUserModel(int UserId, string Username, string DisplayName)
    {
        public static LeaveUserModel Create(ServerUser user)
        {
            return new(user.UserId, user.Username, user.DisplayName);
        }
    }
}
