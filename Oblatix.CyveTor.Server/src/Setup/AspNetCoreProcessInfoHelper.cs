using System.Diagnostics;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Helper class for starting ASP.NET Core applications with specific process information.
    /// </summary>
    public static class AspNetCoreProcessInfoHelper
    {
        /// <summary>
        /// Written in key=value form so that ASP.NET Core's command-line configuration provider
        /// reads it and sets the default console log level to None.
        /// </summary>
        private const string DisableConsoleLoggingParameter = "Logging:Console:LogLevel:Default=None";

        /// <summary>
        /// Appends the parameter to disable console logging to the process start info arguments.
        /// </summary>
        /// <param name="processStartInfo">The process start info to modify.</param>
        public static void AppendDisableConsoleLoggingParameter(this ProcessStartInfo processStartInfo)
        {
            processStartInfo.Arguments = AppendDisableConsoleLoggingParameter(processStartInfo.Arguments);
        }

        /// <summary>
        /// Appends the parameter to disable console logging to the command line arguments.
        /// </summary>
        /// <param name="commandLine">The command line arguments.</param>
        /// <returns>The command line arguments with the disable console logging parameter appended.</returns>
        public static string AppendDisableConsoleLoggingParameter(string commandLine)
        {
            // A space is always inserted. For example, "--urls x" becomes "--urls x
            // Logging:Console:LogLevel:Default=None". Calling this twice appends the parameter
            // twice.
            return commandLine + " " + DisableConsoleLoggingParameter;
        }
    }
}
