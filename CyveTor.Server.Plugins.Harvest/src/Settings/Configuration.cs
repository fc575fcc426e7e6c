/*
 * Holds Harvest client credentials and an optional redirect URI.
 */
namespace CyveTor.Server.Plugins.Harvest.Settings;

public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
{
    /// <summary>
    /// Copies only the two credentials, so RedirectUri stays null.
    /// </summary>
    public static Configuration FromForm(ConfigurationForm form)
    {
        return new Configuration(form.ClientId, form.ClientSecret);
    }
}
