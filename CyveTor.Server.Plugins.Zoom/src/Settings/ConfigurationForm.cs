/*
 * Required client id and secret form fields; the secret is marked sensitive.
 */
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Server.Web.Forms;

namespace CyveTor.Server.Plugins.Zoom.Settings;

public record ConfigurationForm(
	[Required][Label("clientId")] string ClientId,
	[Required][Label("clientSecret")][Sensitive] string ClientSecret);
