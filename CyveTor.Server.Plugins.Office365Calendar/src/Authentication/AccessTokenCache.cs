using Oblatix.CyveTor.Shared;
using System;
using System.Collections.Generic;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public class AccessTokenCache
{
    /// <summary>
    /// Keyed by refresh token; the value holds the access token and its UTC expiry.
    /// </summary>
    private readonly LruCache<string, (string, DateTime)> _tokens;

    public AccessTokenCache()
    {
        // Entries also age out of the LRU after an hour regardless of the token's own expiry.
        _tokens = new LruCache<string, (string, DateTime)>(
            null, TimeSpan.FromHours(1));
    }

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
    {
        _tokens[refreshToken] = new ValueTuple<string, DateTime>(accessToken, expirationUtcTime);
    }

    public bool TryGetValidToken(string refreshToken, out string token)
    {
        if (_tokens.TryGetValue(refreshToken, out var val))
        {
            const int bufferMinutes = 5;
            var expiresAtUtc = val.Item2;
            // Add minutes so that it the token expires soon, we get a new one and we have a safety buffer so that it doesn't expire during requests
            var isExpired = expiresAtUtc < DateTime.UtcNow.AddMinutes(bufferMinutes);
            if (isExpired)
            {
                // Dropping the stale entry makes the caller fetch and add a fresh token.
                _tokens.Remove(refreshToken);
                token = null;
                return false;
            }
            else
            {
                token = val.Item1;
                return true;
            }
        }
        else
        {
            token = null;
            return false;
        }
    }
}
