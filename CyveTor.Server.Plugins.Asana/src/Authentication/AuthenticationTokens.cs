/*
 * Maps the JSON token response onto a record: the access and refresh tokens, their lifetime in
 * seconds, and the user object under "data".
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public record AuthenticationTokens(
    [property: JsonPropertyName("access_token")]
    string AccessToken,
    [property: JsonPropertyName("expires_in")]
    int ExpiresInSeconds,
    [property: JsonPropertyName("refresh_token")]
    string RefreshToken,
    [property: JsonPropertyName("data")]
    OAuthUserData UserData);
