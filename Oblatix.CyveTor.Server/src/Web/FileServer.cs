/*
 * Holds the folder that static content is served from, a relative "Content" until Initialize sets
 * it to ClientApp/dist/<version> under the working directory.
 */
namespace Oblatix.CyveTor.Server.Web;

using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;

public class FileServer
{
    public static string ContentFolder { get; private set; } = "Content";

    public static void Initialize(GlobalAppSettings appSettings)
    {
        // The current directory is read at call time, so a later change of working directory has
        // no effect on the stored path.
        ContentFolder = Path.Combine(
            Directory.GetCurrentDirectory(),
            "ClientApp",
            "dist",
            SystemInfo.Current.ApplicationVersionString
        );
    }
}
