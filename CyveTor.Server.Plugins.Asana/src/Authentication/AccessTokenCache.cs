/*
 * Keeps Asana access tokens in memory, keyed by the refresh token that produced them. A token is
 * handed back only while it is more than five minutes from its stored expiry.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public class AccessTokenCache
{
	private readonly LruCache<string, (string Token, DateTime Expiration)> _tokens = new(expiration: TimeSpan.FromHours(1));

	public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime) =>
		_tokens[refreshToken] = (accessToken, expirationUtcTime);

	// Ensure that the token expiration is extended before it expires
	private readonly TimeSpan TokenCacheExpirationMargin = TimeSpan.FromMinutes(5);

	public bool TryGetValidToken(string refreshToken, out string? token)
	{
		if(_tokens.TryGetValue(refreshToken, out (string Token, DateTime Expiration) value))
		{
			// Example: a token expiring at 12:04 UTC, checked at 12:00, fails because 12:04 <
			// 12:05. It is removed so the caller refreshes before it can lapse mid-request.
			if(value.Expiration < DateTime.UtcNow.Add(TokenCacheExpirationMargin))
			{
				_ = _tokens.Remove(refreshToken);
				token = null;
				return false;
			}

			token = value.Token;
			return true;
		}

		token = null;
		return false;
	}
}
