using Autofac;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders;

public class ServiceProvidersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PluginManager>().AsSelf().SingleInstance().UsingConstructor();
        builder.RegisterType<ServiceProviderService>().AsSelf().SingleInstance();
    }
}
