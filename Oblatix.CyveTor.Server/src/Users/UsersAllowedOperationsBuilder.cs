/*
 * Memoizes operation sets from UserAllowedOperationsBuilder, keyed on the fields that decide the
 * result, so users with matching id, type, status and deleted flag reuse one set.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public class UsersAllowedOperationsBuilder
{
    private readonly UserAllowedOperationsBuilder _userBuilder;
    private readonly Dictionary<AllowedOperationsUser, IReadOnlySet<ServerUserOperation>> _cache = new();

    public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
    {
        _userBuilder = userBuilder;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var key = new AllowedOperationsUser(user.UserId, user.UserType, user.ActiveStatus, user.Deleted);
        if (!_cache.TryGetValue(key, out var value))
        {
            // ToHashSet runs the lazy sequence once, so a cached set never re-evaluates the rules.
            value = _userBuilder.GetAllowedOperations(key).ToHashSet();
            _cache.Add(key, value);
        }
        
        return value;
    }
}
