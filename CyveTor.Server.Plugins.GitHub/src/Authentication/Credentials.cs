/*
 * Access token plus an optional refresh token for GitHub calls.
 */
namespace CyveTor.Server.Plugins.GitHub.Authentication;

public record Credentials(string AccessToken, string? RefreshToken)
{
}
