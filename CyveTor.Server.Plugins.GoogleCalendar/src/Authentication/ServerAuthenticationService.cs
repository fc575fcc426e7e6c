/*
 * Gets valid Google Calendar credentials for the server. It reads the stored refresh token and
 * configuration from one settings snapshot, hands both to AuthenticationService, and stores the
 * refresh token it gets back if that token differs from the one it sent. Callers always receive
 * the credentials, whether or not the settings were updated.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using System.Threading.Tasks;
using System.Threading;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class ServerAuthenticationService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;
    private readonly AuthenticationService _authenticationService;

    public ServerAuthenticationService(AuthenticationService authenticationService, GlobalAppSettings appSettings, IE ie)
    {
        _authenticationService = authenticationService;
        _appSettings = appSettings;
        _ie = ie;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync()
    {
        var snapshot = _appSettings.GetSnapshot();

        var refreshToken = snapshot.GetGoogleCalendarRefreshToken(_ie);
        var configuration = snapshot.GetGoogleCalendarConfiguration(_ie);
        var credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken)
            .ConfigureAwait(false);
        // Settings are written only when the service returned a different refresh token, so an
        // unchanged token causes no update.
        if (!credentials.RefreshToken.Equals(refreshToken))
        {
            // Neither the updater fetch nor the commit can be cancelled, since
            // CancellationToken.None is passed. The updater is disposed when the block ends, after
            // CommitAsync.
            using var updater = await _appSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);
            updater.SetGoogleCalendarRefreshToken(credentials.RefreshToken, _ie);
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        return credentials;
    }
}
