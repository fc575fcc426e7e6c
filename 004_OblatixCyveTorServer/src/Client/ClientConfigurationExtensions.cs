/*
 * Registers one client-context accessor instance for both interfaces, so scopes opened through the
 * factory are visible through the accessor.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Client;

public static class ClientConfigurationExtensions
{
    public static ContainerBuilder RegisterClient(this ContainerBuilder builder)
    {
        builder.RegisterType<ClientContextAccessor>()
            .As<IClientContextScopeFactory>()
            .As<IClientContextAccessor>()
            .SingleInstance();

        return builder;
    }
}
