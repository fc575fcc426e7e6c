/*
 * Returns the current user, or null when none is set, instead of letting User throw.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public static class UserAccessorExtensions
{
    public static ServerUser? GetUserOrNull(this IUserAccessor userAccessor)
    {
        if (!userAccessor.HasValue)
            return null;

        return userAccessor.User;
    }
}
