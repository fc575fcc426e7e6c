/*
 * Returns usable Harvest credentials for a refresh token. It first serves the access token from
 * the shared cache. Only on a miss or near-expiry does it call the token endpoint and cache the
 * result.
 */
using System;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using CyveTor.Server.Plugins.Harvest.Settings;
using System.Threading;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

public class AuthenticationService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly AccessTokenCache _accessTokenCache;

    public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
    {
        _authenticationApi = authenticationApi;
        _accessTokenCache = accessTokenCache;
    }

    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string refreshToken)
    {
        _ = refreshToken ?? throw new ArgumentNullException(nameof(refreshToken));
        _ = configuration ?? throw new ArgumentNullException(nameof(configuration));

        if (!_accessTokenCache.TryGetValidToken(refreshToken, out var currentToken))
        {
            var getCredentialsResult = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(
                configuration.ClientId,
                configuration.ClientSecret,
                refreshToken,
                CancellationToken.None
            ).ConfigureAwait(false);

            // Callers see a null API result as an exception, never as null credentials.
            if (getCredentialsResult is null)
            {
                throw new ArgumentNullException("tokens");
            }

            // The entry is keyed by the refresh token the server returned, which may differ from
            // the one passed in. Expiry is now plus the lifetime; 3600 seconds gives one hour from
            // now.
            _accessTokenCache.Add(getCredentialsResult.RefreshToken, getCredentialsResult.AccessToken, DateTime.UtcNow.AddSeconds(getCredentialsResult.ExpiresInSeconds));

            return new Credentials(getCredentialsResult.AccessToken, getCredentialsResult.RefreshToken);
        }

        // On a cache hit the caller's own refresh token is returned unchanged.
        return new Credentials(currentToken!, refreshToken);
    }
}
