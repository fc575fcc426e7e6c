namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Makes a user context current (for IUserAccessor, IAuthorizationTokenAccessor and the settings
/// scopes) until the result is disposed.
/// </summary>
public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}
