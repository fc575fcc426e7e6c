using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

public static class ServiceProviderRegistrationExtensions
{
    /// <summary>
    /// Registers every class of the assemblies that implements TService and carries a
    /// <see cref="ServiceProviderAttribute"/>, as TService keyed by the attribute's key.
    /// </summary>
    public static ContainerBuilder RegisterServiceProviders<TService>(
        this ContainerBuilder builder,
        Action<IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle>> configure,
        params Assembly[] assemblies)
        where TService : class
    {
        var registration = builder.RegisterAssemblyTypes(assemblies)
            .Where(t => typeof(TService).IsAssignableFrom(t) && t.GetCustomAttributes<ServiceProviderAttribute>().Any())
            .As(t => t.GetCustomAttributes<ServiceProviderAttribute>()
                .Select(a => (global::Autofac.Core.Service)new global::Autofac.Core.KeyedService(a.Key, typeof(TService))));
        configure(registration);
        return builder;
    }

    /// <summary>
    /// Registers a Func that gives the TService registered under a key, or null when none is.
    /// </summary>
    public static IRegistrationBuilder<Func<TKey, TService?>, SimpleActivatorData, SingleRegistrationStyle> RegisterServiceProviderFactory<TKey, TService>(this ContainerBuilder builder)
        where TKey : notnull
        where TService : class
    {
        return builder.Register<Func<TKey, TService?>>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            return key => context.ResolveOptionalKeyed<TService>(key);
        });
    }
}
