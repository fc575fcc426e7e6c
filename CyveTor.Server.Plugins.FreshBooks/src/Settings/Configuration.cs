/*
 * Client id, client secret and an optional redirect URI; FromForm copies only the id and secret,
 * so RedirectUri stays null.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings
{
    public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
    {
        public static Configuration FromForm(ConfigurationForm form) =>
            new (form.ClientId, form.ClientSecret);
    }
}
