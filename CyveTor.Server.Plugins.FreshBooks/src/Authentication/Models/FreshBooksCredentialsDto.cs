using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication.Models;

/// <summary>
/// The token answer's snake_case fields; ExpiresIn is seconds.
/// </summary>
public record FreshBooksCredentialsDto(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);
