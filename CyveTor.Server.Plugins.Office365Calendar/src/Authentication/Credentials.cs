/*
 * The access and refresh token pair returned by server authentication.
 */
namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public record Credentials(
	string AccessToken,
	string RefreshToken);
