/*
 * Holds the error code string reported when an archived user's request is refused.
 */
namespace Oblatix.CyveTor.Server.Users
{
    public class ArchivedUserErrorCodes
    {
        public static readonly string UserArchived = "Users/UserArchived";
    }
}
