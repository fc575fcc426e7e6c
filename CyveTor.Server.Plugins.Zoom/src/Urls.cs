/*
 * Holds the plugin's route segment, the same "zoom" given to ConnectionUrls.
 */
namespace CyveTor.Server.Plugins.Zoom;

public class Urls
{
	public const string PluginRoot = "zoom";
}
