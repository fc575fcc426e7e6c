/*
 * Builds credentials from the GitHub admin user's stored access token, which is read from the
 * current settings snapshot. It returns null when there is no admin user or that user has no
 * token. The refresh token in the result is always null.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.GitHub.Settings;

namespace CyveTor.Server.Plugins.GitHub.Authentication;

public class ServerAuthenticationService(GlobalAppSettings appSettings, IE ie)
{
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly IE _ie = ie;

    public Credentials? EnsureAuthenticated()
    {
        var snapshot = _appSettings.GetSnapshot();
        var adminUser = snapshot.GetGitHubAdminUser(_ie);
        if (adminUser?.AccessToken != null)
        {
            return new Credentials(adminUser.AccessToken, null);
        }

        return null;
    }
}
