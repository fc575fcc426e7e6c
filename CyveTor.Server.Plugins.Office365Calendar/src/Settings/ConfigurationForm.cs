/*
 * Carries the client id and secret posted by the configuration form.
 */
namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public record ConfigurationForm(string ClientId, string ClientSecret);
