/*
 * Obtains credentials for the Office 365 calendar connection. It reads the stored refresh token
 * and configuration from a settings snapshot and lets AuthenticationService produce credentials.
 * When the refresh token that comes back differs from the stored one, it writes the new token
 * through a settings updater and commits it, so the next call starts from the latest token.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

using CyveTor.Server.Plugins.Office365Calendar.Settings;

using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public class ServerAuthenticationService
{
	private readonly AuthenticationService _authenticationService;
	private readonly GlobalAppSettings _appSettings;
	private readonly IE _ie;

	public ServerAuthenticationService(
		AuthenticationService authenticationService,
		GlobalAppSettings appSettings,
		IE ie)
	{
		_authenticationService = authenticationService;
		_appSettings = appSettings;
		_ie = ie;
	}

	public async Task<Credentials> EnsureAuthenticatedAsync()
	{
		var appSettings = _appSettings.GetSnapshot();
		var refreshToken = appSettings.GetOffice365CalendarRefreshToken(_ie);
		var configuration = appSettings.GetOffice365CalendarConfiguration(_ie);

		var credentials = await _authenticationService.EnsureAuthenticatedAsync(
				configuration,
				refreshToken)
			.ConfigureAwait(false);

		// Refresh token has been changed
		if (!credentials.RefreshToken.Equals(refreshToken))
		{
			using var updater = await _appSettings.GetUpdaterAsync().ConfigureAwait(false);
			updater.SetOffice365CalendarRefreshToken(
				credentials.RefreshToken,
				_ie);

			await updater.CommitAsync().ConfigureAwait(false);
		}

		return credentials;
	}
}
