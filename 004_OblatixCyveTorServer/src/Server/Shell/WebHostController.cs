/*
 * Runs the server's lifetime. Initialize sets the working directory, sets up platform and file
 * services, creates the data and log directories, builds the dependency-injection container and
 * web host, and can start listening. Stop tears down the web host, startup services and profiler
 * in turn. Start calls Initialize with the default startup class and then blocks until its token
 * is cancelled, so another caller must cancel it and call Stop. Each teardown step goes through
 * ExecuteAndLogError, so a failing step is logged and the next still runs.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.IOServices;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Logging.LogEntries;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using IWebHost = Oblatix.CyveTor.Server.Web.IWebHost;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        private IServiceProvider? _serviceProvider;
        private IWebHost? _webHost;
        private StartupServiceController? _startupServiceController;

        /// <summary>
        /// Init-only and empty by default; only Start reads it, while Initialize takes its
        /// arguments as a parameter.
        /// </summary>
        public ServerStartupArguments StartupArguments { get; init; } = new([]);

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    ExecuteAndLogError(() =>
                    {
                        // Without a web host only a log line is written, so Stop can also be
                        // called before Initialize or after a failed one.
                        if (_webHost is null)
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        else
                            _webHost.Stop(reason);
                    });

                    ExecuteAndLogError(() =>
                    {
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            // Clearing the field after Dispose means a repeated Stop only logs the
                            // plain message and does not touch a disposed host.
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        var cancellationTokenSource = new CancellationTokenSource();
                        // The stop call gets one minute, and the token ends the wait itself after
                        // three; a cancelled wait throws OperationCanceledException, which
                        // ExecuteAndLogError logs so shutdown goes on.
                        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                        // The null-conditional skips the whole chain, including Wait, while no
                        // startup service controller is set.
                        _startupServiceController
                            ?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token)
                            .Wait(cancellationTokenSource.Token);
                    });
                }

                // Runs after the profiling scope above has been disposed, so that task is closed
                // before the profiler stops.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // The finally prints the stopped message even if code outside ExecuteAndLogError
                // throws, such as opening the profiling task.
                ConsoleWriter.Info("CyveTor Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        private void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Returns the host URL only when start is true and the host's Start reports success;
        /// otherwise it returns null, which Start(CancellationToken) reads as a failure to listen.
        /// </summary>
        public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
        {
            // The guard tests _serviceProvider, which is set only once the container has been
            // built, so a call that threw before that point can be retried.
            if (_serviceProvider is not null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths then resolve against the main assembly's folder, whatever directory
            // the process was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsServiceHelper.Initialize(_appSettings);

            FileServer.Initialize(_appSettings);

            var appSettingsSnapshot = _appSettings.GetSnapshot();

            EnsureDirectoryExists(appSettingsSnapshot.DataDir());
            EnsureDirectoryExists(appSettingsSnapshot.LogsDir());
            try
            {
                Console.WriteLine("CyveTor Server " + SystemInfo.Current.ApplicationVersionString + " started.");
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                _serviceProvider =
                    AutofacConfiguratorFactory
                        .Create(_appSettings, startupArguments)
                        .Configure();

                // The host is taken from the container and given the startup type, the extra
                // controller assemblies and the file logger before Start is called on it.
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                // When start is false, Start is never called and null comes back even though the
                // host is set up.
                return start && _webHost.Start() ? _webHost.Url : null;
            }
            finally
            {
                // These environment lines are logged whether setup succeeded or threw.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                if (appSettingsSnapshot.MinActivityDate() is { } minDate)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Starts the web server and blocks until the token is cancelled; returns at once when the
        /// server could not start listening.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            // Passes no extra controller assemblies; exceptions from Initialize go to the caller
            // instead of being logged here.
            if (Initialize<Oblatix.CyveTor.Server.Hosting.Startup>(StartupArguments, [], start: true) is null)
                return;
            // Blocks this thread without polling; cancellation only ends the wait and does not
            // call Stop.
            cancellationToken.WaitHandle.WaitOne();
        }

        /// <summary>
        /// Only writes an application stop log entry; stopping the host is left to Stop.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        private static void EnsureDirectoryExists(string dir)
        {
            // The message is printed only when the directory is actually created, and
            // CreateDirectory also creates missing parents.
            if (!Directory.Exists(dir))
            {
                Console.WriteLine(@"Creating directory: {0}", dir);
                Directory.CreateDirectory(dir);
            }
        }
    }
}
