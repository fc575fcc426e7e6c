using System.Reflection;
using Autofac;

namespace Oblatix.CyveTor.Shared.Mediator;

public static class MediatorRegistrationExtensions
{
    /// <summary>
    /// Registers the mediator, every request handler of the assemblies, and the cache of their
    /// request types.
    /// </summary>
    public static ContainerBuilder RegisterMediator(this ContainerBuilder builder, IEnumerable<Assembly> assemblies)
    {
        var assemblyArray = assemblies.Distinct().ToArray();
        builder.RegisterType<Mediator>().As<IMediator>().InstancePerLifetimeScope();
        builder.RegisterInstance(new RequestTypeCache(assemblyArray));
        builder.RegisterAssemblyTypes(assemblyArray)
            .AsClosedTypesOf(typeof(IRequestHandler<,>))
            .InstancePerDependency();
        return builder;
    }
}
