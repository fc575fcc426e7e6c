/*
 * Obtains credentials for the stored admin account from its saved refresh token, and saves a
 * rotated refresh token back to settings. It reads the admin user and configuration from one
 * settings snapshot and hands the token work to AuthenticationService. When the returned refresh
 * token differs from the stored one, it writes the updated admin user through a settings updater.
 * That updater is tenant-scoped when multitenancy is enabled and global-scoped otherwise.
 */
using System.Net.Http;
using CyveTor.Server.Plugins.FreshBooks.Authentication.Models;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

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
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _ie = ie;
        _authenticationService = authenticationService;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync()
    {
        var snapshot = _appSettings.GetSnapshot();
        var adminUser = snapshot.GetFreshBooksAdminUser(_ie);
        var configuration = snapshot.GetFreshBooksConfiguration(_ie);

        // Missing settings return null rather than throwing: no admin user, no configuration or no
        // stored refresh token all mean no credentials are available.
        if (adminUser == null)
        {
            return null;
        }

        var refreshToken = adminUser.RefreshToken;

        if (configuration == null || refreshToken == null)
        {
            return null;
        }

        var credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken)
            .ConfigureAwait(false);

        // Unlike missing settings above, a null result or null refresh token from
        // AuthenticationService is thrown as ArgumentNullException.
        if (credentials == null)
        {
            throw new ArgumentNullException(nameof(credentials));
        }

        if (credentials.RefreshToken == null)
        {
            throw new ArgumentNullException(nameof(credentials.RefreshToken));
        }

        // string.Equals here is an ordinal comparison. A settings write happens only when the
        // token actually changed, so an unchanged token costs no update.
        if (!credentials.RefreshToken.Equals(refreshToken))
        {
            // Refresh token changed - save
            using var updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
            // The with expression copies the admin user and changes only RefreshToken, so every
            // other stored field is kept.
            updater.SetFreshBooksAdminUser(adminUser with { RefreshToken = credentials.RefreshToken }, _ie);
            // Committed before returning; the using declaration then disposes the updater at the
            // end of this block.
            await updater.CommitAsync().ConfigureAwait(false);
        }

        return credentials;
    }
}
