/*
 * Returns credentials for a refresh token, reusing a cached access token while it is still valid.
 * Otherwise it refreshes through the token endpoint and caches the new token with its computed
 * expiry.
 */
namespace CyveTor.Server.Plugins.Asana.Authentication;

public class AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
{
	public async Task<Credentials> EnsureAuthenticatedAsync(Settings.Configuration configuration, string refreshToken)
	{
		ArgumentNullException.ThrowIfNull(refreshToken, nameof(refreshToken));
		ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

		if(!accessTokenCache.TryGetValidToken(refreshToken, out var token))
		{
			var tokens = await authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken, CancellationToken.None)
				.ConfigureAwait(false);

			if(tokens == null)
				throw new ArgumentNullException(nameof(tokens));

			// Expiry is measured from now: ExpiresInSeconds of 3600 received at 10:00 UTC stores
			// 11:00, so the cache starts rejecting it at 10:55.
			accessTokenCache.Add(refreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresInSeconds));
			return new Credentials(tokens.AccessToken, refreshToken);
		}

		return new Credentials(token, refreshToken);
	}
}
