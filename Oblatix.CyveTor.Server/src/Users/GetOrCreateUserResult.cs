/*
 * Pairs the user returned by a get-or-create lookup with whether that user already existed;
 * RequestUserHelper runs its post-creation steps only when the flag is false.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public class GetOrCreateUserResult
    {
        public ServerUser ServerUser { get; }
        public bool ExistingUserFound { get; }

        public GetOrCreateUserResult(ServerUser serverUser,
                                    bool existingUserFound)
        {
            ServerUser = serverUser;
            ExistingUserFound = existingUserFound;
        }
    }
}
