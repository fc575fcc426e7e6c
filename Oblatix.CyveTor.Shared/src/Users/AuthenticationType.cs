namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Values of the web.authentication.type setting.
/// </summary>
public static class AuthenticationType
{
    public const string CyveTor = "CyveTor";
    public const string Windows = "Windows";
    public const string OpenIdConnect = "OpenIdConnect";
}
