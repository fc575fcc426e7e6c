using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.Authentication.Models;

/// <summary>
/// Either Tokens or Error is set; Session is null when the state was not found.
/// </summary>
public record CallbackHandlerResult(AuthenticationSession? Session, HarvestCredentials? Tokens, string? Error);

public record Credentials(string AccessToken, string RefreshToken);

public record HarvestCredentials(string AccessToken, string RefreshToken, int ExpiresInSeconds)
{
    public static HarvestCredentials CreateFromDto(HarvestCredentialsDto dto) =>
        new(dto.AccessToken, dto.RefreshToken, dto.ExpiresIn);
}

/// <summary>
/// The token answer's snake_case fields; ExpiresIn is seconds.
/// </summary>
public record HarvestCredentialsDto(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>
/// Lower-case property names match the OAuth 2.0 token request fields when serialized as-is.
/// </summary>
public record GetAccessTokenFromCodeRequest(string client_id, string client_secret, string redirect_uri, string code)
{
    public string grant_type { get; init; } = "authorization_code";
}

public record GetAccessTokenFromRefreshTokenRequest(string client_id, string client_secret, string refresh_token)
{
    public string grant_type { get; init; } = "refresh_token";
}
