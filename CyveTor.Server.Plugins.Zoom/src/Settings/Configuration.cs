/*
 * Holds the OAuth client credentials; FromForm copies only the id and secret, so RedirectUri stays
 * null.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Settings;

public record Configuration(
	string ClientId,
	string ClientSecret,
	[Hidden] string? RedirectUri = null)
{
	public static Configuration FromForm(ConfigurationForm form)
	{
		return new Configuration(form.ClientId, form.ClientSecret);
	}
}
