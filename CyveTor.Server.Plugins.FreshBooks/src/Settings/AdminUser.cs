/*
 * Immutable record holding an admin user's username, refresh token and numeric id.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings
{
    public record AdminUser(string Username, string RefreshToken, int Id);
}
