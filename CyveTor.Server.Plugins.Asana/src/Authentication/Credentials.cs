/*
 * Holds the access and refresh token pair that comes back from authentication.
 */
namespace CyveTor.Server.Plugins.Asana.Authentication;

public record Credentials(string AccessToken, string RefreshToken);
