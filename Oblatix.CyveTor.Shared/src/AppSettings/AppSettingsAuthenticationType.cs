namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The values of "web.authentication.type".
/// </summary>
public static class AppSettingsAuthenticationType
{
    public const string Windows = "Windows";
    public const string CyveTor = "CyveTor";
    public const string OpenIdConnect = "OpenIdConnect";
}
