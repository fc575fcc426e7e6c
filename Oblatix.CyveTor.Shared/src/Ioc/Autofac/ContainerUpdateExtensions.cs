using System.Collections;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Core;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

/// <summary>
/// Adds registrations to a container after it was built (Autofac itself no longer can): the
/// container must have been built with <see cref="EnableContainerUpdates"/>. The new
/// registrations are built into a container of their own, whose registrations the updated
/// container then serves through a registration source; their lifetimes (singleton, per scope)
/// hold in the updated container's scopes. An explicit registration made before the update stays
/// the default for its service (the update's ones join it in collections). Services asked for and
/// not found before the update are forgotten by Autofac's registry, so that it looks them up again.
/// </summary>
public static class ContainerUpdateExtensions
{
    public static ContainerBuilder EnableContainerUpdates(this ContainerBuilder builder)
    {
        builder.RegisterSource(new ContainerUpdateRegistrationSource());
        return builder;
    }

    public static void UpdateContainer(this ContainerBuilder builder, IContainer container)
    {
        var source = container.ComponentRegistry.Sources.OfType<ContainerUpdateRegistrationSource>().SingleOrDefault()
                     ?? throw new InvalidOperationException("The container was not built to be updated (EnableContainerUpdates).");
        source.Add(builder.Build(ContainerBuildOptions.IgnoreStartableComponents));
        ForgetUnknownServices(container);
    }

    /// <summary>
    /// Autofac keeps "not registered" for each service it was asked for; those entries are removed
    /// (through its internal registry fields) so that the next request consults the registration
    /// sources again. Without those fields nothing is removed.
    /// </summary>
    private static void ForgetUnknownServices(IContainer container)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var registry = container.ComponentRegistry;
        var tracker = registry.GetType().GetField("_registeredServicesTracker", flags)?.GetValue(registry);
        if (tracker?.GetType().GetField("_serviceInfo", flags)?.GetValue(tracker) is not IDictionary serviceInfo)
            return;

        var infoType = serviceInfo.GetType().GetGenericArguments().LastOrDefault();
        var isInitialized = infoType?.GetProperty("IsInitialized", flags);
        var isRegistered = infoType?.GetProperty("IsRegistered", flags);
        if (isInitialized is null || isRegistered is null)
            return;

        foreach (var service in serviceInfo.Keys.Cast<object>().ToArray())
        {
            var info = serviceInfo[service];
            if (info is not null && (bool)isInitialized.GetValue(info)! && !(bool)isRegistered.GetValue(info)!)
                serviceInfo.Remove(service);
        }
    }

    private sealed class ContainerUpdateRegistrationSource : IRegistrationSource
    {
        private readonly List<IContainer> _updates = new();

        public bool IsAdapterForIndividualComponents => false;

        public void Add(IContainer update)
        {
            lock (_updates) _updates.Add(update);
        }

        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
        {
            IContainer[] updates;
            lock (_updates) updates = _updates.ToArray();

            // Each update container answers for itself (open generics and collections included);
            // its own lifetime scope registration is left out, the updated container has one.
            return updates
                .SelectMany(u => u.ComponentRegistry.RegistrationsFor(service))
                .Where(r => !r.Services.OfType<TypedService>().Any(s => s.ServiceType == typeof(ILifetimeScope) || s.ServiceType == typeof(IComponentContext)))
                .ToArray();
        }
    }
}
