/*
 * Gets credentials for the configured admin account by passing its stored refresh token and the
 * plugin configuration to AuthenticationService. If the refresh token comes back changed, it is
 * written back into app settings. Missing configuration, a missing admin user or a missing refresh
 * token makes it return null without calling out. Which settings updater is used depends on
 * whether multitenancy is enabled.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.Asana.Settings;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public class ServerAuthenticationService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;
    private readonly AuthenticationService _authenticationService;
    private readonly IMultitenancySettings _multitenancySettings;

    public ServerAuthenticationService(
        GlobalAppSettings appSettings,
        IE ie,
        AuthenticationService authenticationService,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _ie = ie;
        _authenticationService = authenticationService;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Credentials?> EnsureAuthenticatedAsync()
    {
        var settingsSnapshot = _appSettings.GetSnapshot();
        var adminUser = settingsSnapshot.GetAsanaAdminUser(_ie);
        var settings = settingsSnapshot.GetAsanaConfiguration(_ie);
        if (adminUser is null)
        {
            return null;
        }

        var refreshToken = adminUser.RefreshToken;
        if (settings is null || refreshToken is null)
        {
            return null;
        }

        var credentials = await _authenticationService.EnsureAuthenticatedAsync(settings, refreshToken)
                                                      .ConfigureAwait(false);

        // A null result, or one without a refresh token, throws ArgumentNullException rather than
        // returning null, so null reaches callers only when settings are incomplete.
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(credentials.RefreshToken, nameof(credentials.RefreshToken));

        // Writes back only on rotation: if "r1" is stored and "r2" is returned, "r2" is stored; if
        // they match, no settings write happens.
        if (!credentials.RefreshToken.Equals(refreshToken))
        {
            using var updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

            // The with expression copies the admin user and changes only RefreshToken; the change
            // is applied on CommitAsync.
            updater.SetAsanaAdminUser(adminUser with { RefreshToken = credentials.RefreshToken }, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        return credentials;
    }
}
