/*
 * Immutable record holding an admin user's name, refresh token and identifiers.
 */
namespace CyveTor.Server.Plugins.Harvest.Settings;

public record AdminUser(string Username, string RefreshToken, int Id, string AccountId);
