using Autofac;

namespace Oblatix.CyveTor.Shared.Multitenancy;

public class MultitenancyModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<TenantScopeFactory>().As<ITenantScopeFactory>().As<ITenantAccessor>().SingleInstance();
    }
}
