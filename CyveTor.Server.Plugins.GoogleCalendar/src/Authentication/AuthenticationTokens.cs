using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// Names follow the JSON of the token endpoint; ExpiresIn is in seconds. A refresh answer may
/// carry no refresh token.
/// </summary>
public record AuthenticationTokens(
	[property: JsonPropertyName("access_token")] string AccessToken,
	[property: JsonPropertyName("expires_in")] int ExpiresIn,
	[property: JsonPropertyName("refresh_token")] string? RefreshToken);

/// <summary>
/// Outcome of a sign-in callback; the session is null when the callback state is not matched.
/// </summary>
public record CallbackHandlerResult(AuthenticationSession? Session, AuthenticationTokens? Tokens, string? ErrorMessage);
