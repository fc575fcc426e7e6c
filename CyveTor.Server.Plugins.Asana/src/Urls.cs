/*
 * Route segment shared by the controller route and ConnectionUrls.
 */
namespace CyveTor.Server.Plugins.Asana;

public class Urls
{
    public const string PluginRoot = "asana";
}
