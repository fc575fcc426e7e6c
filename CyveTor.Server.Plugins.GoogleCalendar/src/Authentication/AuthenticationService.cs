using CyveTor.Server.Plugins.GoogleCalendar.Settings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
{
    /// <summary>
    /// The cached access token while it is valid; otherwise a new one from the refresh token. Google
    /// may keep the refresh token, so the one given is returned when the answer has none.
    /// </summary>
    public async Task<Credentials> EnsureAuthenticatedAsync(Configuration? configuration, string? refreshToken)
    {
        ArgumentNullException.ThrowIfNull(refreshToken);
        ArgumentNullException.ThrowIfNull(configuration);

        if (accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
            return new Credentials(accessToken!, refreshToken);

        var tokens = await authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration, refreshToken,
            CancellationToken.None).ConfigureAwait(false);
        var newRefreshToken = tokens.RefreshToken ?? refreshToken;
        accessTokenCache.Add(newRefreshToken, tokens.AccessToken, DateTime.UtcNow.AddSeconds(tokens.ExpiresIn));
        return new Credentials(tokens.AccessToken, newRefreshToken);
    }
}
