using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared;

public static class SharedConfigurationExtensions
{
    /// <summary>
    /// Registers what the shared library needs beside its modules: the settings snapshot (taken
    /// from the registered GlobalAppSettings at each resolve, so it holds the current user's
    /// settings scopes, or else the given one) and, when asked, an IHttpClientFactory for the
    /// classes that call outside services.
    /// </summary>
    public static ContainerBuilder RegisterShared(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot, bool registerHttpClient = true)
    {
        builder.Register(c => c.TryResolve<GlobalAppSettings>(out var appSettings) ? appSettings.GetSnapshot() : appSettingsSnapshot)
            .As<IGlobalAppSettingsSnapshot>()
            .InstancePerDependency();

        if (registerHttpClient)
        {
            // Built in a provider of its own, so that its logging and options registrations do not
            // become the container's.
            builder.Register(_ => new ServiceCollection().AddHttpClient().BuildServiceProvider()
                    .GetRequiredService<IHttpClientFactory>())
                .As<IHttpClientFactory>()
                .SingleInstance();
        }

        return builder;
    }
}
