/*
 * Registers and removes Windows services by running the system sc.exe tool through cmd.exe and
 * echoing its output to the console. Install and Uninstall build the sc arguments in
 * RunServiceControlUtility. That method launches the process through
 * StartProcessAndWriteOutputToConsole and treats exit code 0 as success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Host.WindowsService
{
    public static class ServiceControlUtility
    {
        public static bool Install(string serviceName, string executablePath, string executableParams,
            bool startupTypeAutomatic)
        {
            // An empty start value makes RunServiceControlUtility leave out the start= argument
            // entirely, so sc applies its own default.
            return RunServiceControlUtility("create", serviceName, executablePath, executableParams,
                startupTypeAutomatic ? "auto" : "");
        }

        public static bool Uninstall(string serviceName)
            => RunServiceControlUtility("delete", serviceName);

        private static bool RunServiceControlUtility(string command, string serviceName, string executablePath = null,
            string executableParams = null, string start = null)
        {
            try
            {
                var arguments = new StringBuilder();

                arguments.AppendFormat(" {0} \"{1}\"", command, serviceName);
                if (!string.IsNullOrEmpty(executablePath))
                {
                    // The executable path is wrapped in escaped quotes inside the binpath= value,
                    // so a path with spaces stays one token. Example: C:\A\App.exe with params
                    // "service" gives binpath= "\"C:\A\App.exe\" service".
                    var binPath = "\\\"" + executablePath + "\\\"" +
                                  (!string.IsNullOrEmpty(executableParams) ? " " + executableParams : string.Empty);
                    arguments.AppendFormat(" binpath= \"{0}\"",
                        binPath);
                }

                if (!string.IsNullOrEmpty(start))
                    arguments.AppendFormat(" start= \"{0}\"", start);

                var scUtilityPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");
                var argumentsString = arguments.ToString();

                var cmdParams = $"/c \"{scUtilityPath}\" \"{argumentsString}\"";
                int exitCode = StartProcessAndWriteOutputToConsole("cmd.exe", cmdParams);
                return exitCode == 0;
            }
            catch (Exception e)
            {
                // The exception is printed and then rethrown, so callers still see the failure.
                Console.WriteLine(e);
                throw;
            }
        }

        public static int StartProcessAndWriteOutputToConsole(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            Console.WriteLine("{0} {1}", startInfo.FileName, startInfo.Arguments);

            var process = Process.Start(startInfo);
            // Standard output is copied one character at a time until the end of the stream (-1),
            // so text appears as the child writes it. Standard error is not redirected.
            while (true)
            {
                var readChar = process.StandardOutput.Read();
                if (readChar == -1)
                    break;
                Console.Write((char)readChar);
            }

            // Waiting after the stream closes makes sure ExitCode is available to read.
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
