/*
 * Returns Jira credentials for a refresh token. A cached access token is reused while it is still
 * valid; otherwise the token is refreshed and the new access token is cached.
 */
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AuthenticationService
{
	private readonly AuthenticationApi _authenticationApi;
	private readonly AccessTokenCache _accessTokenCache;

	public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
	{
		_authenticationApi = authenticationApi;
		_accessTokenCache = accessTokenCache;
	}

	public async Task<Credentials?> EnsureAuthenticatedAsync(Configuration configuration, string? cloudId, string refreshToken)
	{
		ArgumentNullException.ThrowIfNull(refreshToken);
		ArgumentNullException.ThrowIfNull(configuration);

		if (!_accessTokenCache.TryGetValidToken(refreshToken, out string? accessToken))
		{
			JiraCredentials? tokens = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken)
				.ConfigureAwait(false);

			if (tokens == null)
			{
				throw new ArgumentNullException(nameof(tokens));
			}

			// Cached under the refresh token that came back, expiring ExpiresInSeconds from now;
			// for example, 3600 gives one hour past UtcNow.
			_accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresInSeconds));
			return new Credentials(tokens.AccessToken, tokens.RefreshToken, tokens.CloudId);
		}

		// On a cache hit the cloud id is the caller's value, which is not fetched again and may be
		// null.
		return new Credentials(accessToken, refreshToken, cloudId);
	}
}
