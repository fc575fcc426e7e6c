using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

/// <summary>
/// Names follow the JSON of the token endpoint; ExpiresIn is in seconds.
/// </summary>
public record AuthenticationTokens(
	[property: JsonPropertyName("access_token")] string AccessToken,
	[property: JsonPropertyName("expires_in")] int ExpiresIn,
	[property: JsonPropertyName("refresh_token")] string RefreshToken);
