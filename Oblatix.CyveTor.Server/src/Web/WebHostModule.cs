using Autofac;
using Oblatix.CyveTor.Server.Hosting;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// The web host and the startup state that its "server starting" answers read.
/// </summary>
public class WebHostModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().AsSelf().SingleInstance();
        builder.RegisterType<StartupServicesStateAccessor>().SingleInstance();
    }
}
