/*
 * Carries the client ID and secret entered on the configuration form.
 */
namespace CyveTor.Server.Plugins.Harvest.Settings;

public record ConfigurationForm(string ClientId, string ClientSecret);
