/*
 * Keeps the current user context and exposes its user, token and settings scopes through four
 * interfaces. Create sets a context together with a tenant scope for the user's id, and disposing
 * its result undoes both.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor, ISettingsScopesAccessor
{
    private readonly ITenantScopeFactory _tenantScopeFactory;
    private readonly AsyncLocalAccessor<UserContext?> _accessor;

    public UserContextAccessor(ITenantScopeFactory tenantScopeFactory)
    {
        _tenantScopeFactory = tenantScopeFactory;

        _accessor = new AsyncLocalAccessor<UserContext?>(() => null);
    }

    /// <summary>
    /// Reading User with no context throws, while Token falls back to NotSet and Scopes to null.
    /// </summary>
    public ServerUser User => _accessor.Value?.User ??
                              throw new InvalidOperationException("User context not set");

    public bool HasValue => _accessor.Value != null;

    public AuthorizationToken Token => _accessor.Value?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public SettingsScope[]? Scopes => _accessor.Value?.SettingsScopes;

    public IDisposable Create(UserContext userContext)
    {
        IDisposable userContextScope = _accessor.CreateScope(userContext);

        IDisposable tenantScope = _tenantScopeFactory.Create(userContext.User.UserId);

        return Disposable.Create(() =>
        {
            // Scopes end in reverse order of creation, so the tenant scope closes while the user
            // context is still set.
            tenantScope.Dispose();
            userContextScope.Dispose();
        });
    }
}
