/*
 * Installs, uninstalls, starts, stops and runs the server as a Windows service. ServiceName is
 * static state shared by every operation. Initialize replaces its default with the "service.name"
 * setting and must run first for a configured name to take effect. Before uninstalling, starting
 * or stopping, VerifyServiceOwner compares the registered executable's directory, read from the
 * registry by GetWindowsServiceCommandLine, with the running assembly's directory. It refuses to
 * act on an installation from elsewhere. Install and Uninstall delegate to ServiceControlUtility,
 * while Start and Stop use ServiceController and wait up to 30 seconds for the target status.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.Win32;
using Server.Shell;

namespace Oblatix.CyveTor.Server.Host.WindowsService
{
    [SupportedOSPlatform("windows")]
    public static class WindowsServiceHelper
    {
        public static string ServiceName = "CyveTor Server";
        
        public static void Initialize(GlobalAppSettings appSettings)
        {
            // A missing or null setting keeps the current value.
            ServiceName = appSettings.GetSnapshot().Get<string?>("service.name") ?? ServiceName;
        }

        public static bool IsInstalled()
        {
            // The exact ServiceName is compared, case-sensitively, against every installed
            // service.
            return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
        }

        public static bool IsRunning()
        {
            var controller = new ServiceController(ServiceName);
            return controller.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// A null info, meaning no registry entry could be read, passes the check. The check also
        /// passes when the registered executable no longer exists on disk, so a stale registration
        /// does not block the commands.
        /// </summary>
        internal static bool VerifyServiceOwner(WindowsServiceInfo windowsService)
        {
            var currentServicePath =
                Path.GetDirectoryName(MainAssembly.Current.Location);
            if (windowsService != null)
            {
                // File.Exists is tested first because PathEquals reads file attributes, which
                // requires the path to exist.
                if (File.Exists(windowsService.Path) && !windowsService.PathEquals(currentServicePath))
                {
                    ConsoleWriter.Error(ServiceName + " has already been installed in a different location.\r\nYou can use the following command to uninstall it:\r\n" + windowsService.Path + " uninstall");
                    return false;
                }
            }

            return true;
        }

        public static bool Install()
        {
            if (IsInstalled())
            {
                ConsoleWriter.Error(ServiceName + " service already installed.");
                return false;
            }

            var currentServicePath =
                Path.GetDirectoryName(MainAssembly.Current.Location);

            // Path.Combine with a single argument returns it unchanged, so the executable is
            // expected next to the running assembly.
            var dirPath = Path.Combine(currentServicePath);
            var servicePath = Path.Combine(dirPath, "CyveTorServer.exe");

            // The service is registered to launch with the "service" command and an automatic
            // start type.
            var argString = "service";

            Console.WriteLine("Installing " + ServiceName + " service...");
            if (ServiceControlUtility.Install(ServiceName, servicePath, argString, true))
            {
                ConsoleWriter.Success(ServiceName + " service installed successfully.");
                return true;
            }

            ConsoleWriter.Error("Error installing " + ServiceName + " service.");
            return false;
        }

        public static bool Uninstall()
        {
            if (!VerifyServiceOwner(GetCyveTorWindowsServiceInfo()))
                return false;

            // Reporting "not installed" still returns true, because the desired end state already
            // holds.
            if (!IsInstalled())
            {
                ConsoleWriter.Error(ServiceName + " service is not installed.");
                return true;
            }

            // A running service is stopped before sc delete runs.
            if (IsRunning())
            {
                Stop();
            }

            ConsoleWriter.Info("Uninstalling " + ServiceName + " service...");
            if (ServiceControlUtility.Uninstall(ServiceName))
            {
                ConsoleWriter.Success(ServiceName + " service uninstalled successfully.");
                return true;
            }

            ConsoleWriter.Error("Error uninstalling " + ServiceName + " service.");
            return false;
        }

        public static bool Start()
        {
            var serviceInfo = GetCyveTorWindowsServiceInfo();
            if (!VerifyServiceOwner(serviceInfo))
                return false;

            // A missing service is installed on demand before the controller is created.
            if (!IsInstalled())
            {
                Install();
            }

            var controller = new ServiceController(ServiceName);

            // A service that is already running counts as success.
            if (controller.Status == ServiceControllerStatus.Running)
            {
                ConsoleWriter.Error(ServiceName + " service is already running.");
                return true;
            }
            
            // An installation whose command line still contains --additionalprobingpath is
            // replaced by uninstalling and reinstalling it, which registers the current "service"
            // arguments. If either step fails, the start is abandoned.
            if (serviceInfo != null && serviceInfo.CommandLineParams.Contains("--additionalprobingpath"))
            {
                ConsoleWriter.Info($"{ServiceName} service contains legacy command line parameters. Cmd:'{serviceInfo.CommandLineParams}'.");
                ConsoleWriter.Info($"{ServiceName} service reinstalling...");

                if (!Uninstall() || !Install())
                {
                    return false;
                }
            }

            Console.WriteLine("Starting " + ServiceName + " service...");

            controller.Start();

            try
            {
                // WaitForStatus throws System.ServiceProcess.TimeoutException after 30 seconds,
                // and that is turned into a false result. The fully qualified name keeps it apart
                // from System.TimeoutException.
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                ConsoleWriter.Error(ServiceName + " service did not start.");
                return false;
            }

            ConsoleWriter.Success(ServiceName + " service started successfully.");
            return true;
        }

        public static bool Stop()
        {
            if (!VerifyServiceOwner(GetCyveTorWindowsServiceInfo()))
                return false;

            if (!IsInstalled())
            {
                ConsoleWriter.Error(ServiceName + " service is not installed.");
                return true;
            }

            var controller = new ServiceController(ServiceName);

            // An already stopped service counts as success, as an uninstalled one does above.
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine(ServiceName + " service is already stopped.");
                return true;
            }

            ConsoleWriter.Info("Stopping " + ServiceName + " service...");

            controller.Stop();

            try
            {
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                ConsoleWriter.Error(ServiceName + " service did not stop.");
                return false;
            }

            ConsoleWriter.Success(ServiceName + " service stopped successfully.");
            return true;
        }

        public static void Run(WebHostController controller)
        {
            // ServiceBase.Run blocks while the service runs and hands control to the service
            // control manager through WebHostService.
            ServiceBase.Run(new WebHostService(controller));
        }

        private static WindowsServiceInfo GetCyveTorWindowsServiceInfo()
        {
            try
            {
                // Any error while reading the registry or parsing the path is logged and reported
                // as null, which VerifyServiceOwner treats as no known installation.
                return GetWindowsServiceCommandLine("CyveTor Service", "CyveTorServer.exe");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }

        /// <summary>
        /// Reads the service's ImagePath from the registry and splits it into the executable path
        /// and the arguments after it, then reads the executable's assembly version. The
        /// serviceName argument is used only as the Name of the result.
        /// </summary>
        private static WindowsServiceInfo GetWindowsServiceCommandLine(
            string serviceName, string processName)
        {
            var registryPath = @"SYSTEM\CurrentControlSet\Services";
            var servicesRegistry = Registry.LocalMachine.OpenSubKey(registryPath);
            var serviceRegistry = servicesRegistry?.OpenSubKey("CyveTor Server");
            // The registry key is read under the fixed name "CyveTor Server", not the configured
            // ServiceName.
            var imagePath = serviceRegistry?.GetValue("ImagePath").ToString();

            // A missing services key, service key or ImagePath value ends here with null.
            if (imagePath == null)
                return null;

            
            // If the image path starts with a quoted segment, only the text inside the first pair
            // of quotes is kept. An unquoted path is left unchanged.
            var pathMatch = Regex.Replace(imagePath, @"^""([^""]*)"".*$", "$1");

            // The last occurrence of the executable name marks where the path is cut. An image
            // path that does not contain processName gives null.
            var end = pathMatch.LastIndexOf(processName, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                return null;

            var executablePathEnd = end + processName.Length;
            
            var path = pathMatch.Substring(0, executablePathEnd);
            // Skips the executable name plus three characters, the closing quote and space seen in
            // a quoted path. Example: "\"C:\\A\\CyveTorServer.exe\" service" gives "service".
            var startIndex = executablePathEnd + 3;
            var commandLineParams = imagePath.Length > startIndex
                ? imagePath.Substring(startIndex, imagePath.Length - startIndex)
                : string.Empty;

            // Version stays null when the file cannot be read as a .NET assembly.
            Version version = null;
            try
            {
                var assemblyName = AssemblyName.GetAssemblyName(path);
                version = assemblyName.Version;
            }
            catch
            {
                // Ignored.
            }

            return new WindowsServiceInfo(serviceName, path, commandLineParams, version);
        }

        internal class WindowsServiceInfo
        {
            public string Name { get; }

            public string Path { get; }

            public string CommandLineParams { get; }

            public Version Version { get; }

            public WindowsServiceInfo(string name, string path, string commandLineParams, Version version)
            {
                Name = name;
                Path = path;
                CommandLineParams = commandLineParams;
                Version = version;
            }

            public bool PathEquals(string otherPath)
            {
                return PathEquals(Path, otherPath);
            }

            /// <summary>
            /// Two nulls are equal, and one null never equals a path. Otherwise both paths must
            /// exist, because their attributes are read.
            /// </summary>
            private static bool PathEquals(string path, string otherPath)
            {
                if (path == null || otherPath == null)
                    return path == otherPath;

                // When either side is a directory, a file path is reduced to its directory before
                // comparing. Example: C:\A\App.exe against c:\a\ both normalize to C:\A.
                var compareDirs = File.GetAttributes(path).HasFlag(FileAttributes.Directory) ||
                                  File.GetAttributes(otherPath).HasFlag(FileAttributes.Directory);

                return NormalizePath(path, compareDirs).Equals(NormalizePath(otherPath, compareDirs));
            }

            private static string NormalizePath(string path, bool compareDirs)
            {
                // The path is turned into a full local path, stripped of trailing separators and
                // upper-cased. This makes the comparison ignore case and a trailing slash.
                var result = System.IO.Path.GetFullPath(new Uri(path).LocalPath)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).ToUpperInvariant();

                if (compareDirs == false || File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                    return result;

                return System.IO.Path.GetDirectoryName(result);
            }
        }
    }
}
