/*
 * Pairs an access token with a refresh token, both plain strings.
 */
namespace CyveTor.Server.Plugins.Zoom.Authentication;

public record Credentials(string AccessToken, string RefreshToken);
