/*
 * Client credentials for the Asana connection, plus a redirect URI that is set only when one is
 * given.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.Settings;

public record Configuration(string ClientId, string ClientSecret, string? RedirectUri = null)
{
    public static Configuration FromForm(ConfigurationForm form)
    {
        return new Configuration(form.ClientId, form.ClientSecret);
    }
}
