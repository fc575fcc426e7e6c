/*
 * Returns usable credentials for a refresh token, reusing a cached access token while it is still
 * valid and otherwise refreshing through the token endpoint. A refresh result is cached under the
 * refresh token the server returns, expiring now plus the reported lifetime in seconds.
 */
using CyveTor.Server.Plugins.FreshBooks.Authentication.Models;
using CyveTor.Server.Plugins.FreshBooks.Settings;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication
{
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
            if(refreshToken is null)
            {
                throw new ArgumentNullException(nameof(refreshToken));
            }

            if(configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            
            if(_accessTokenCache.TryGetValidToken(refreshToken, out var cachedAccessToken))
            {
                return new Credentials(cachedAccessToken!, refreshToken);
            }

            var tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken).ConfigureAwait(false);
            if(tokens is null)
            {
                throw new ArgumentNullException(nameof(tokens));
            }
            
            // If the server returns a different refresh token, that one becomes the cache key.
            // Callers must keep the returned refresh token for later calls to hit the cache.
            _accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresInSeconds));
            return new Credentials(tokens.AccessToken, tokens.RefreshToken);
        }
    }
}
