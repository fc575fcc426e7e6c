/*
 * Immutable record holding an access token, refresh token and cloud id.
 */
namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

public record Credentials(string AccessToken, string RefreshToken, string CloudId);
