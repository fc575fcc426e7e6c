/*
 * Holds the route segment shared by the plugin's URLs.
 */
namespace CyveTor.Server.Plugins.FreshBooks;

public class Urls
{
    public const string PluginRoot = "freshbooks";
}
