using System.Reactive.Subjects;
using Autofac;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling.Sqlite;
using Oblatix.CyveTor.Server.Setup.Pages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The "setup" command: the setup wizard, a Blazor Server app (Setup/Pages) on its own web host.
/// It listens on localhost at the -port number (the web.host.portNumber setting when none is
/// given), or on every address with -publicurl, and runs until the wizard's /exit page stops it.
/// With -msiupgrade it runs the installer's upgrade steps instead and ends.
/// </summary>
public static class SetupHost
{
    public static int Run(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, FileLoggerWriter fileLoggerWriter)
    {
        using var app = Build(appSettings, startupArguments, fileLoggerWriter);
        if (startupArguments.MsiUpgrade)
        {
            app.Services.GetRequiredService<MsiUpgradeService>().ExecuteAsync().GetAwaiter().GetResult();
            return 0;
        }

        app.Run();
        return 0;
    }

    /// <summary>
    /// The address the wizard listens on.
    /// </summary>
    public static string GetUrl(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        var port = int.TryParse(startupArguments.Port, out var portNumber)
            ? portNumber
            : new WebHostConfiguration(appSettings.GetSnapshot()).PortNumber;
        return $"http://{(startupArguments.PublicUrl ? "*" : "localhost")}:{port}";
    }

    public static WebApplication Build(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, FileLoggerWriter fileLoggerWriter)
    {
        // The command line goes to the configuration as well, for the Logging:* keys that
        // AspNetCoreProcessInfoHelper appends when setup runs as a child process.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = startupArguments.CommandLineArguments,
            ApplicationName = typeof(SetupHost).Assembly.GetName().Name,
            ContentRootPath = Paths.ApplicationDir,
        });
        builder.WebHost.UseUrls(GetUrl(appSettings, startupArguments));
        builder.Logging.AddFileLogger(fileLoggerWriter);

        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddAuthentication(SetupAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, SetupAuthenticationHandler>(SetupAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddConfigSummaries();

        builder.Host.UseServiceProviderFactory(new CyveTorServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(containerBuilder =>
        {
            // The settings and arguments of this run, and the server's translations. What needs the
            // database comes from the setup database provider (DatabaseServiceProviderFactory).
            containerBuilder.RegisterInstance(appSettings).ExternallyOwned();
            containerBuilder.RegisterInstance(startupArguments);
            containerBuilder.RegisterInstance(fileLoggerWriter).ExternallyOwned();
            containerBuilder.RegisterModule<TranslationServicesModule>();
            containerBuilder.RegisterType<PluginManager>().SingleInstance().UsingConstructor();
            containerBuilder.RegisterType<StartupServiceController>().SingleInstance();
            containerBuilder.RegisterInstance(new SetupStartupArguments(startupArguments.PublicUrl));
            containerBuilder.RegisterType<SettingsFileUpdater>().UsingConstructor().SingleInstance();
            containerBuilder.RegisterType<DatabaseServiceProviderFactory>().SingleInstance();
            containerBuilder.RegisterType<SetupDatabaseServiceProviderInitializer>()
                .As<ISetupDatabaseServiceProvider>()
                .As<ISetupDatabaseServiceProviderInitializer>()
                .SingleInstance();
            containerBuilder.RegisterType<DatabaseConnectionHandler>().SingleInstance();
            containerBuilder.RegisterType<SqliteDatabaseConnectionHandler>().SingleInstance();
            containerBuilder.RegisterType<DatabaseStateReader>().SingleInstance();
            containerBuilder.RegisterType<DatabaseSetupState>().SingleInstance();
            containerBuilder.RegisterType<SetupAdministrationService>().SingleInstance();
            containerBuilder.RegisterType<MsiUpgradeService>().SingleInstance();

            // The wizard's loading messages: the database steps publish them, the pages show them.
            var loadingContext = new Subject<LoadingContextChanged>();
            containerBuilder.RegisterInstance(loadingContext)
                .As<IObservable<LoadingContextChanged>>()
                .As<IObserver<LoadingContextChanged>>();
        });

        var app = builder.Build();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        return app;
    }
}
