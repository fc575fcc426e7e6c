/*
 * Gets credentials for the Harvest admin user stored in application settings, scoped by _ie. It
 * reads the admin user and configuration from a settings snapshot. If either is missing or has no
 * refresh token, it returns null without calling out. Otherwise it delegates to
 * AuthenticationService. If the server rotated the refresh token, it writes the new one back to
 * settings so the next call uses it. The updater is tenant-scoped when multitenancy is enabled and
 * global-scoped otherwise.
 */
using System;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using CyveTor.Server.Plugins.Harvest.Settings;
using Oblatix.CyveTor.Server;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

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

    public async Task<Credentials?> EnsureAuthenticatedAsync()
    {
        var settings = _appSettings.GetSnapshot();

        var adminUser = settings.GetHarvestAdminUser(ie: _ie);
        var configuration = settings.GetHarvestConfiguration(ie: _ie);
        if (adminUser is null)
        {
            return null;
        }

        var refreshToken = adminUser.RefreshToken;

        if (configuration is null || refreshToken is null)
        {
            return null;
        }

        var credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken).ConfigureAwait(false);

        if (credentials is null)
        {
            throw new ArgumentNullException(nameof(credentials));
        }

        if (credentials.RefreshToken is null)
        {
            throw new ArgumentNullException(nameof(credentials.RefreshToken));
        }

        // A changed refresh token means the stored one may no longer be accepted. The admin user
        // record is copied with only the token replaced, then committed.
        if (!credentials.RefreshToken.Equals(refreshToken))
        {
            // update refresh token

            using var updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            var newAdminUser = adminUser with {RefreshToken = credentials.RefreshToken};
            updater.SetHarvestAdminUser(newAdminUser, ie: _ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        return credentials;
    }
}
