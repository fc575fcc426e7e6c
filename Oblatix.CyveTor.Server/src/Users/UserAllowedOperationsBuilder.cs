/*
 * Decides which user-management operations may be offered for a given user, based on the server's
 * authentication type, the current user's id and whether the licensed user count still leaves
 * room. Results are yielded lazily, so the rules run again on every enumeration.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimitAsync;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimitAsync)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimitAsync = isUserCountBelowLicenseLimitAsync;
    }

    public IEnumerable<ServerUserOperation> GetAllowedOperations(AllowedOperationsUser user)
    {
        // Deleted users, and every user on an OpenID Connect server, get an empty sequence.
        if (user.Deleted || user.Status == ServerUserStatus.Deleted || _authenticationType == "OpenIdConnect") yield break;

        if (_authenticationType == "CyveTor" && user.UserType == "CyveTor")
        {
            // Users cannot reset their own password, and invited users get Activate instead.
            if (user.UserId != _currentUserId && user.Status is ServerUserStatus.Active or ServerUserStatus.Inactive) yield return ServerUserOperation.ResetPassword;
            if (user.Status == ServerUserStatus.Invited) yield return ServerUserOperation.Activate;
            yield return ServerUserOperation.ChangeEmail;
        }
        else if (_authenticationType == "Windows" && user.UserType == "Windows")
        {
            yield return ServerUserOperation.UserDetailsFromAD;
            yield return ServerUserOperation.ChangeEmail;
        }

        yield return ServerUserOperation.SetPrimaryTeam;

        // An archived user can be unarchived only while the license limit allows; otherwise
        // neither Archive nor Unarchive is offered.
        if (user.Status == ServerUserStatus.Archived && _isUserCountBelowLicenseLimitAsync) yield return ServerUserOperation.Unarchive;
        else if (user.Status != ServerUserStatus.Archived) yield return ServerUserOperation.Archive;

        yield return ServerUserOperation.Rename;
        // Users may not delete themselves.
        if (user.UserId != _currentUserId) yield return ServerUserOperation.Delete;
    }
}
