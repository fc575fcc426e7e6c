using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared;

public static class SharedConfigurationExtensions
{
    /// <summary>
    /// Registers what the shared library needs beside its modules: when asked, an
    /// IHttpClientFactory for the classes that call outside services. (The settings snapshot is
    /// registered by the server's module.)
    /// </summary>
    public static ContainerBuilder RegisterShared(this ContainerBuilder builder, IGlobalAppSettingsSnapshot appSettingsSnapshot, bool registerHttpClient = true)
    {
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
