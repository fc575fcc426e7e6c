/*
 * Builds an authorization identity from a ServerUser, keeping its id and whether its status is
 * Archived.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public record AuthorizationUser(int UserId, bool IsArchived)
{
    public static AuthorizationUser Create(ServerUser user)
    {
        return new AuthorizationUser(user.UserId, user.ActiveStatus == ServerUserStatus.Archived);
    }
}
