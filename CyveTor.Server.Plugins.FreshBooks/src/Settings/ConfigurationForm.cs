/*
 * Carries a client ID and client secret as an immutable record.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public record ConfigurationForm(string ClientId, string ClientSecret);
