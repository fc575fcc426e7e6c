/*
 * Holds the OAuth client credentials and an optional redirect URI, which FromForm leaves null.
 */
namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
{
    public static Configuration FromForm(ConfigurationForm form)
    {
        return new Configuration(form.ClientId, form.ClientSecret);
    }
}
