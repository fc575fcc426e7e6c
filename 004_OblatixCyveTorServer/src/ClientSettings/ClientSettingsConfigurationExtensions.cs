/*
 * Registers the settings cache as one shared instance, so every request reads and invalidates the
 * same cached entry.
 */
using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings;

public static class ClientSettingsConfigurationExtensions
{
    public static ContainerBuilder RegisterClientSettings(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        builder.RegisterType<ClientSettingsCache>().As<IClientSettingsCache>().SingleInstance();
        return builder;
    }
}
