/*
 * Holds publicly writable static message and title strings that all start out empty. Nothing in
 * this class loads them from resources or assigns them any other value.
 */
using System.Resources;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

using System.Reflection;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal static class LicenseResources
{
    /// <summary>
    /// These are not readonly, so any code in the assembly can replace them at runtime.
    /// </summary>
    public static string ReadErrorMsg = string.Empty;
    public static string ReadErrorTitle = string.Empty;
    public static string UninstallErrorMsg = string.Empty;
    public static string UninstallErrorTitle = string.Empty;
    public static string UnknownProductTxt = string.Empty;
    public static string WriteErrorMsg = string.Empty;
    public static string WriteErrorTitle = string.Empty;
}
