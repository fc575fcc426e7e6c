using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public static class AuthenticationSettingsExtensions
{
    /// <summary>
    /// The sign-in kind of web.authentication.type ("CyveTor", "Windows" or "OpenIdConnect", matched
    /// without case and given back in that spelling); when unset, ServerAuthenticationType.Default
    /// (Windows on a Windows host, CyveTor elsewhere). Other values come back as they are.
    /// </summary>
    public static string GetAuthenticationTypeOrDefault(this IGlobalAppSettingsSnapshot snapshot)
    {
        var value = snapshot.Get<string>("web.authentication.type");
        if (string.IsNullOrWhiteSpace(value))
            return ServerAuthenticationType.Default;

        foreach (var known in new[] { ServerAuthenticationType.CyveTor, ServerAuthenticationType.Windows, ServerAuthenticationType.OpenIdConnect })
        {
            if (value.Trim().Equals(known, StringComparison.OrdinalIgnoreCase))
                return known;
        }

        return value;
    }
}
