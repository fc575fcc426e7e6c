using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// Access tokens by the refresh token they were issued with, with their UTC expiry.
/// </summary>
public class AccessTokenCache
{
    private readonly LruCache<string, (string AccessToken, DateTime ExpiresAtUtc)> _tokens = new(expiration: TimeSpan.FromHours(1));

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime) =>
        _tokens[refreshToken] = (accessToken, expirationUtcTime);

    /// <summary>
    /// A token that expires within five minutes counts as expired, so it can't run out during a request.
    /// </summary>
    public bool TryGetValidToken(string refreshToken, out string? token)
    {
        token = null;
        if (!_tokens.TryGetValue(refreshToken, out var value))
            return false;
        if (value.ExpiresAtUtc < DateTime.UtcNow.AddMinutes(5))
        {
            _tokens.Remove(refreshToken);
            return false;
        }

        token = value.AccessToken;
        return true;
    }
}
