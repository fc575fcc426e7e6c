/*
 * Caches access tokens by the refresh token that produced them, with each token's expiry time, so
 * callers can reuse a token instead of requesting a new one. A lookup treats a token expiring
 * within five minutes as stale, evicts it and reports a miss.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication
{
    public class AccessTokenCache
    {
        private readonly LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)> _tokens;
        
        public AccessTokenCache()
        {
            _tokens = new LruCache<string, (string, DateTime)>(null, TimeSpan.FromHours(1));
        }

        public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime) => _tokens[refreshToken] = (accessToken, expirationUtcTime);
        
        public bool TryGetValidToken(string refreshToken, out string? token)
        {
            if(_tokens.TryGetValue(refreshToken, out var entry))
            {
                var buffer = TimeSpan.FromMinutes(5);
                // Example: a token expiring at 12:04, checked at 12:00, is compared with 12:05 and
                // rejected.
                if(entry.ExpirationUtcTime < DateTime.UtcNow.Add(buffer))
                {
                    _tokens.Remove(refreshToken);
                    token = null;
                    return false;
                }

                token = entry.AccessToken;
                return true;
            }
            
            token = null;
            return false;
        }
    }
}
