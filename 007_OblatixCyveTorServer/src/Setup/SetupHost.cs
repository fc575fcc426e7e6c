using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The "setup" command. The setup wizard's Razor pages (Setup/Pages) are not part of this build
/// (the wizard has no root component or layout markup and its pages need types that are missing),
/// so setup says so, names the settings file to edit instead and ends with exit code 1.
/// </summary>
public static class SetupHost
{
    public static int Run(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, FileLoggerWriter fileLoggerWriter)
    {
        ApplicationLog.WriteError(
            "The setup wizard is not part of this build. Edit the settings file " +
            Path.Combine(Paths.ApplicationDir, GlobalAppSettings.SettingsFileName) +
            " (web.host.portNumber, database.provider, database.connectionString, web.authentication.type) " +
            "and add an administrator with: CyveTorServer addadmin -u <name> -p <password>");
        return 1;
    }
}
