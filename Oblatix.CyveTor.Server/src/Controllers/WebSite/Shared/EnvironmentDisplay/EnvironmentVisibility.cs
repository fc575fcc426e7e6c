/*
 * String values for an environment's visibility: visible or hidden.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentVisibility
{
    public static string Visible = "visible";
    public static string Hidden = "hidden";
}
