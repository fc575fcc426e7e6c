/*
 * Holds the OAuth client credentials; a form maps to a Configuration with no redirect URI.
 */
namespace CyveTor.Server.Plugins.GoogleCalendar.Settings;

public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
{
    public static Configuration FromForm(ConfigurationForm form)
    {
        return new(form.ClientId, form.ClientSecret);
    }
}

public record ConfigurationForm(string ClientId, string ClientSecret);
