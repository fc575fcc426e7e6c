namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// What the user of the current context may do; AuthorizationToken.NotSet outside a user context.
/// </summary>
public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}
