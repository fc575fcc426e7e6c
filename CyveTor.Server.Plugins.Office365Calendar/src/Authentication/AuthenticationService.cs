/*
 * Returns credentials for a refresh token. It reuses a cached access token while that token is not
 * within five minutes of expiry. Otherwise it refreshes through AuthenticationApi and caches the
 * new pair.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using CyveTor.Server.Plugins.Office365Calendar.DataAccess;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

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
        if (refreshToken is null)
            throw new ArgumentNullException(nameof(refreshToken));
        if (configuration is null)
            throw new ArgumentNullException(nameof(configuration));

        if (!_accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
        {
            // CancellationToken.None is passed, so callers cannot cancel the refresh request.
            var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId,
                configuration.ClientSecret, refreshToken, CancellationToken.None).ConfigureAwait(false);
            // The new access token is keyed by the refresh token the server returned. A later call
            // with the old refresh token finds it only if the server returned the same value. For
            // example, ExpiresIn 3600 stores now plus one hour, which the cache treats as expired
            // after 55 minutes.
            _accessTokenCache.Add(
                tokens.RefreshToken,
                tokens.AccessToken,
                DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
            
            return new Credentials(tokens.AccessToken, tokens.RefreshToken);
        }

        // On a cache hit the caller's own refresh token is returned unchanged.
        return new Credentials(accessToken, refreshToken);
    }
}
