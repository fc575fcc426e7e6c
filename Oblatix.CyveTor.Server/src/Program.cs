using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Server.Shell;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Reads the command line and starts the server: the Windows service commands go to the service
/// helper, setup runs the setup wizard, and every other command runs the web server in the console.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var appTime = Stopwatch.StartNew();
        var startupArguments = new ServerStartupArguments(args);

        var appSettings = GlobalAppSettings.Create();

        if (OperatingSystem.IsWindows() && !startupArguments.ConsoleHost)
        {
            // The service commands act on the configured service name (service.name).
            WindowsServiceHelper.Initialize(appSettings);
            if (startupArguments.Install)
                return WindowsServiceHelper.Install() ? 0 : 1;
            if (startupArguments.Uninstall)
                return WindowsServiceHelper.Uninstall() ? 0 : 1;
            if (startupArguments.Start)
                return WindowsServiceHelper.Start() ? 0 : 1;
            return WindowsServiceHelper.Stop() ? 0 : 1;
        }

        if (!startupArguments.ConsoleHost)
        {
            Console.Error.WriteLine("The Windows service commands run on Windows only.");
            return 1;
        }

        var fileLoggerWriter = new FileLoggerWriter(appSettings);

        if (startupArguments.Setup)
            return SetupHost.Run(appSettings, startupArguments, fileLoggerWriter);

        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed) { StartupArguments = startupArguments };
        if (startupArguments.Service && OperatingSystem.IsWindows())
        {
            WindowsServiceHelper.Run(controller);
            return 0;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        // SIGTERM (a service manager's or container's stop) stops the server the same way.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Cancel();
        });
        // initdb initialises the database while the server starts, then exits.
        if (startupArguments.InitDb)
            stop.Cancel();

        controller.Start(stop.Token);
        controller.Stop(startupArguments.InitDb ? "Database initialized" : "Ctrl+C or SIGTERM received");
        controller.Shutdown();
        return 0;
    }
}
