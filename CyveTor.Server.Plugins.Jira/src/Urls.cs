/*
 * Holds the plugin's root path segment as a compile-time constant.
 */
namespace CyveTor.Server.Plugins.Jira;

public class Urls
{
	public const string PluginRoot = "jira";
}
