namespace CyveTor.Server.Plugins.FreshBooks.Authentication.Models;

/// <summary>
/// Lower-case names match OAuth 2.0 fields.
/// </summary>
public record GetAccessTokenFromRefreshTokenRequest(string client_id, string client_secret, string refresh_token)
{
    public string grant_type { get; init; } = "refresh_token";
}
