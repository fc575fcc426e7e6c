/*
 * Gets Zoom credentials from the refresh token and configuration stored in the global app
 * settings, and persists a rotated refresh token. EnsureAuthenticatedAsync reads one settings
 * snapshot and passes its values to AuthenticationService. Only when the returned refresh token
 * differs does it open an updater, set the new token and commit it.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class ServerAuthenticationService(AuthenticationService authenticationService, GlobalAppSettings appSettings,
    IE ie)
{
    private readonly AuthenticationService _authenticationService = authenticationService;
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly IE _ie = ie;
    
    public async Task<Credentials> EnsureAuthenticatedAsync()
    {
        var snapshot = _appSettings.GetSnapshot();
        string refreshToken = snapshot.GetZoomRefreshToken(_ie);
        var configuration = snapshot.GetZoomConfiguration(_ie);
        var credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken)
            .ConfigureAwait(false);

        // string.Equals is an ordinal, case-sensitive comparison, so any change in the token
        // triggers a write, and an unchanged token avoids a settings commit.
        if (!credentials.RefreshToken.Equals(refreshToken))
        {
            using var updater = await _appSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);
            updater.SetZoomRefreshToken(credentials.RefreshToken, _ie);
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }

        return credentials;
    }
}
