/*
 * Caches access tokens keyed by refresh token in an LRU cache with a twelve-day expiration. A
 * lookup also rejects and evicts tokens that are already expired or close to expiring.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

public class AccessTokenCache
{
    private readonly LruCache<string, (string, DateTime)> _tokens = new(expiration: TimeSpan.FromDays(12));

    public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
    {
        _tokens[refreshToken] = (accessToken, expirationUtcTime);
    }

    public bool TryGetValidToken(string refreshToken, out string? token)
    {
        if (_tokens.TryGetValue(refreshToken, out var result))
        {
            var tolerance = TimeSpan.FromMinutes(5);

            // Tokens are treated as expired five minutes early, so a returned token still has time
            // to be used. For example, a token expiring at 10:04 is dropped at 10:00 because 10:05
            // is later.
            if (result.Item2 < DateTime.UtcNow.Add(tolerance))
            {
                _tokens.Remove(refreshToken);
                token = null;
                return false;
            }

            token = result.Item1;
            return true;
        }

        token = null;
        return false;
    }
}
