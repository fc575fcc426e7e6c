/*
 * Route segment used in the controller's route.
 */
namespace CyveTor.Server.Plugins.Office365Calendar;

public class Urls
{
    public const string PluginRoot = "office365calendar";
}
