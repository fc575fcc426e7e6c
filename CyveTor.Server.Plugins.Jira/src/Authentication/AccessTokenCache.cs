/*
 * Caches access tokens by the refresh token that produced them, paired with their UTC expiry, in
 * an LruCache built with a one-hour expiration. TryGetValidToken returns a token only if it stays
 * valid for more than five more minutes, and removes it otherwise.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AccessTokenCache
{
    private readonly LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)> _tokens;

    public AccessTokenCache() =>
        _tokens = new LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)>(
            expiration: TimeSpan.FromHours(1));

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime) =>
        _tokens[refreshToken] = (accessToken, expirationUtcTime);

    public bool TryGetValidToken(string refreshToken, out string? token)
    {
        if (_tokens.TryGetValue(refreshToken, out var info))
        {
            //  token expiration safety
            var refreshTokenExpirationUtcTimeSpan = TimeSpan.FromMinutes(5);

            // Example: expiry 12:04 checked at 12:00 gives 12:04 < 12:05, so the entry is removed
            // and false returned.
            if (info.ExpirationUtcTime < DateTime.UtcNow.Add(refreshTokenExpirationUtcTimeSpan))
            {
                _tokens.Remove(refreshToken);
                token = null;
                return false;
            }

            token = info.AccessToken;
            return true;
        }

        token = null;
        return false;
    }
}
