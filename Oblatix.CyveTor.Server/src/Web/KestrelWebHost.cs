using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// The web server: ASP.NET Core on Kestrel, listening on <see cref="WebHostConfiguration"/>
/// (web.host.protocol, hostName, portNumber, virtualDir), with the app's container as its service
/// provider. Start starts listening and then runs the startup services in the background (the
/// server answers "starting" meanwhile); for initdb it waits for them.
/// </summary>
public sealed class KestrelWebHost : IWebHost, IDisposable
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

    private readonly IContainer _container;
    private readonly WebHostConfiguration _configuration;
    private readonly ServerStartupArguments _startupArguments;
    private readonly StartupServiceController _startupServiceController;
    private readonly StartupServicesStateAccessor _startupServicesStateAccessor;
    private readonly CancellationTokenSource _startupCancellation = new();
    private Microsoft.AspNetCore.Hosting.IWebHost? _host;
    private ILogger _logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    private Task? _startupServicesTask;

    public KestrelWebHost(
        IContainer container,
        WebHostConfiguration configuration,
        ServerStartupArguments startupArguments,
        StartupServiceController startupServiceController,
        StartupServicesStateAccessor startupServicesStateAccessor)
    {
        _container = container;
        _configuration = configuration;
        _startupArguments = startupArguments;
        _startupServiceController = startupServiceController;
        _startupServicesStateAccessor = startupServicesStateAccessor;
    }

    public string Url => _configuration.Url;

    /// <summary>
    /// The address Kestrel listens on: a wildcard host name (+ or *) listens on every address.
    /// </summary>
    public string ListeningUrl => $"{_configuration.Protocol}://{(_configuration.HostName is "+" or "*" ? "*" : _configuration.HostName)}:{_configuration.PortNumber}";

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        if (_host is not null)
            throw new InvalidOperationException("Already initialized.");

        // Startup reads both in ConfigureServices.
        Startup.Container = _container;
        Startup.ApplicationParts.Clear();
        Startup.ApplicationParts.AddRange(additionalControllerAssemblies);

        var pathBase = string.IsNullOrEmpty(_configuration.VirtualDir) ? null : "/" + _configuration.VirtualDir.Trim('/');

        _host = new WebHostBuilder()
            .UseConfiguration(CreateConfiguration(_startupArguments))
            .UseContentRoot(AppContext.BaseDirectory)
            .UseKestrel()
            .UseUrls(ListeningUrl)
            .ConfigureLogging((context, logging) =>
            {
                // The file logger writes to the console too.
                logging.AddConfiguration(context.Configuration.GetSection("Logging"));
                logging.AddFileLogger(fileLoggerWriter);
            })
            .ConfigureServices(services =>
            {
                if (pathBase is not null)
                    services.AddSingleton<IStartupFilter>(new PathBaseStartupFilter(pathBase));
            })
            .UseStartup<TStartup>()
            .Build();

        _logger = _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<KestrelWebHost>();
    }

    public bool Start()
    {
        if (_host is null)
            throw new InvalidOperationException("Initialize has to be called before Start.");

        try
        {
            _host.Start();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "The web server could not listen on {Url}", ListeningUrl);
            return false;
        }

        _logger.LogInformation("Listening on {Url}", ListeningUrl);
        _startupServicesTask = Task.Run(() => RunStartupServicesAsync(_startupCancellation.Token));

        // initdb stops the server once the database is initialised, so it waits for the services.
        if (_startupArguments.InitDb)
            _startupServicesTask.GetAwaiter().GetResult();

        return true;
    }

    public void Stop(string reason)
    {
        _logger.LogInformation("Stopping server ({Reason})...", reason);
        _startupCancellation.Cancel();
        try
        {
            _startupServicesTask?.Wait(StopTimeout);
        }
        catch (AggregateException)
        {
            // Logged where it ran.
        }

        _host?.StopAsync(StopTimeout).GetAwaiter().GetResult();

        // The services stop while the container still lives; disposing the host disposes it.
        using var stopCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        _startupServiceController.StopAllServicesAsync(TimeSpan.FromMinutes(1), stopCancellation.Token).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        _host = null;
        _startupCancellation.Dispose();
    }

    private async Task RunStartupServicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            var registry = new StartupServiceRegistry().AddServerServices();
            await _startupServiceController.StartAllServicesAsync(registry, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Startup services cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Startup services failed");
        }
        finally
        {
            _startupServicesStateAccessor.SetStarted();
        }
    }

    /// <summary>
    /// appsettings.json beside the program (optional) and the key=value arguments of the command
    /// line (such as Logging:Console:LogLevel:Default=None).
    /// </summary>
    private static IConfiguration CreateConfiguration(ServerStartupArguments startupArguments) =>
        new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddCommandLine((startupArguments.CommandLineArguments ?? []).Where(a => a.Contains('=')).ToArray())
            .Build();

    private sealed class PathBaseStartupFilter(string pathBase) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) =>
            app =>
            {
                app.UsePathBase(pathBase);
                next(app);
            };
    }
}
