/*
 * Exposes the app-relative stylesheet path, with the application version in the path so each
 * version gets its own URL.
 */
namespace Oblatix.CyveTor.Server.Web;

using Oblatix.CyveTor.Shared.SystemInformation;

public static class BrowserScripts
{
    public static string Css => $"~/{SystemInfo.Current.ApplicationVersionString}/styles.css";
}
