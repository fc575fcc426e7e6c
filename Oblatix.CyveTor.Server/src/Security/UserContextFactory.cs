/*
 * Builds the UserContext for a user: it converts the user for the AuthorizationReader, awaits the
 * token that reader creates, and adds the user-level settings scopes from the user id; the result
 * is the value UserContextAccessor.Create takes.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public class UserContextFactory
{
    private readonly AuthorizationReader _authorizationReader;

    public UserContextFactory(AuthorizationReader authorizationReader)
    {
        _authorizationReader = authorizationReader;
    }

    public async Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserContextAccessor.CreateAsync");

        var authorizationUser = AuthorizationUser.Create(user);

        var authorizationToken = await _authorizationReader.CreateAuthorizationTokenAsync(authorizationUser, cancellationToken);
        var settingsScopes = SettingsScopes.User(user.UserId);

        return new UserContext(user, authorizationToken, settingsScopes);
    }
}
