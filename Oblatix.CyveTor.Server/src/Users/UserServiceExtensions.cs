/*
 * Gets one user's allowed operations by calling the batch overload with a one-element array and
 * returning that entry's set. Single throws unless exactly one entry comes back.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default
    )
    {
        var results = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken).ConfigureAwait(false);
        return results.Single().Value;
    }
}
