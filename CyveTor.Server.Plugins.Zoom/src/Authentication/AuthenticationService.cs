using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
{
    /// <summary>
    /// The cached access token while it is valid; otherwise new tokens from the refresh token,
    /// whose refresh token the caller must store.
    /// </summary>
    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration? configuration, string? refreshToken)
    {
        ArgumentNullException.ThrowIfNull(refreshToken);
        ArgumentNullException.ThrowIfNull(configuration);

        if (accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
            return new Credentials(accessToken!, refreshToken);

        var tokens = await authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration, refreshToken,
            CancellationToken.None).ConfigureAwait(false);
        accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
        return new Credentials(tokens.AccessToken, tokens.RefreshToken);
    }
}
