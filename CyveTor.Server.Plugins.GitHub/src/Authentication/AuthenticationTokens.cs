/*
 * Token response fields, mapped from snake_case JSON names; absent fields become null or 0.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GitHub.Authentication;

public record AuthenticationTokens([property: JsonPropertyName("access_token")] string? AccessToken, [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken)
{
}
