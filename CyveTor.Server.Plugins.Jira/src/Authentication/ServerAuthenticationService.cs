/*
 * Gets Jira credentials for the server from either a CyveTor user's stored refresh token or the
 * admin user's. It picks a settings scope and reads the admin user, the configuration and the Jira
 * user. It returns null when a needed piece is missing; otherwise it hands the refresh to
 * AuthenticationService. If the refresh returns a different refresh token, the new token is
 * written back to the account whose token was used.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class ServerAuthenticationService
{
	private readonly AuthenticationService _authenticationService;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly GlobalAppSettings _appSettings;
	private readonly IE _ie;

	public ServerAuthenticationService(
		GlobalAppSettings appSettings,
		IE ie,
		AuthenticationService authenticationService,
		IMultitenancySettings multitenancySettings
	)
	{
		_appSettings = appSettings;
		_ie = ie;
		_authenticationService = authenticationService;
		_multitenancySettings = multitenancySettings;
	}

	public async Task<Credentials?> EnsureAuthenticatedAsync(int? cyveTorUserId = null)
	{
		// A user's own token is used only when a user id is given and multitenancy is off;
		// otherwise the global settings and the admin token apply.
		bool useUserRefreshToken = cyveTorUserId != null && !_multitenancySettings.Enabled;
		IGlobalAppSettingsSnapshot settings = useUserRefreshToken
			? _appSettings.GetSnapshot(SettingsScopes.User(cyveTorUserId!.Value))
			: _appSettings.GetSnapshot();

		AdminUser? adminUser = settings.GetJiraAdminUser(_ie);
		Configuration? configuration = settings.GetJiraConfiguration(_ie);
		DataAccess.Models.JiraUserDocument? user = settings.GetJiraUser(_ie);

		if (useUserRefreshToken && user == null)
		{
			return null;
		}

		if (adminUser == null)
		{
			return null;
		}

		// When the user's account is the admin's, the admin token is used; for example, both with
		// account id "a" take adminUser.RefreshToken.
		bool isAdminUserAlsoRegularUser = adminUser.AccountId == user?.AccountId;
		string? refreshToken = useUserRefreshToken && !isAdminUserAlsoRegularUser
			? user?.RefreshToken
			: adminUser.RefreshToken;

		if (configuration == null || refreshToken == null)
		{
			return null;
		}

		Credentials? credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, adminUser.CloudId, refreshToken)
			.ConfigureAwait(false);

		if (credentials == null)
		{
			throw new ArgumentNullException(nameof(credentials));
		}

		if (credentials.RefreshToken == null)
		{
			throw new ArgumentNullException(nameof(Credentials.RefreshToken));
		}

		// In multitenancy - settings are refreshed on every login, therefore app changed refresh tokens are persisted
		if (!credentials.RefreshToken.Equals(refreshToken))
		{
			using IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled || useUserRefreshToken
				? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
				: await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
			// Writes to the same account whose refresh token was sent.
			if (useUserRefreshToken && !isAdminUserAlsoRegularUser)
				updater.SetJiraUser(user! with { RefreshToken = credentials.RefreshToken }, _ie);
			else
				updater.SetJiraAdminUser(adminUser with { RefreshToken = credentials.RefreshToken }, _ie);

			await updater.CommitAsync().ConfigureAwait(false);
		}

		// The cloud id always comes from the admin user, even when the user's token was used.
		return credentials with { CloudId = adminUser.CloudId };
	}
}
