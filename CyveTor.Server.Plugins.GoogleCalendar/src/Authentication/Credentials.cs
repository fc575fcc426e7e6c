/*
 * Holds the access and refresh tokens produced by an authentication check.
 */
namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public record Credentials(string AccessToken, string RefreshToken);
