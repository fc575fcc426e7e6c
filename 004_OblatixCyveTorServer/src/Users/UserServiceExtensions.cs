/*
 * Single-user shortcut over the batch allowed-operations query: it wraps the user in a one-element
 * array and unwraps the only entry of the result.
 */
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
            this IUserService userService,
            ServerUser user,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var allowedOperationsById = await userService.GetAllowedOperationsAsync([user], currentUserId, cancellationToken).ConfigureAwait(false);
            // Single throws unless the batch result contains exactly one entry.
            return allowedOperationsById.Single().Value;
        }
    }
}
