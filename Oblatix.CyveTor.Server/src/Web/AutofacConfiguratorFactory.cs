/*
 * Builds the server's default configurator: server registrations, a web host configuration, the
 * startup arguments and settings as instances, and the web and shared assemblies.
 */
namespace Oblatix.CyveTor.Server.Web;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Hosting;

public static class AutofacConfiguratorFactory
{
    /// <summary>
    /// The registration lambda takes its settings snapshot only when it is invoked, while
    /// WebHostConfiguration gets its snapshot right away during Create.
    /// </summary>
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new AutofacConfigurator()
            .WithRegistration(
                builder => builder.RegisterServer(
                    appSettings.GetSnapshot(),
                    registerHttpClient: true
                )
            )
            .WithInstance(new WebHostConfiguration(
                    appSettings.GetSnapshot()
                )
            )
            .WithInstance(startupArguments)
            .WithInstance(appSettings)
            .WithAssembly(typeof(WebModule).Assembly)
            .WithAssembly(typeof(SharedModule).Assembly);
}
