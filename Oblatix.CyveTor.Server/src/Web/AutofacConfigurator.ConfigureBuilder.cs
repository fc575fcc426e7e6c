namespace Oblatix.CyveTor.Server.Web;

using Autofac;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Mediator;

public partial class AutofacConfigurator
{
    /// <summary>
    /// Registers, in this order: the container itself (given by getContainer once it is built),
    /// the instances under their service types, the registrations, every Autofac module of the
    /// added assemblies and the added modules, and the mediator with the request handlers of the
    /// added assemblies. The container can be updated later (Startup adds the web framework's
    /// services).
    /// </summary>
    public void ConfigureBuilder(ContainerBuilder builder, Func<IContainer> getContainer)
    {
        builder.EnableContainerUpdates();
        builder.Register(_ => getContainer()).As<IContainer>().ExternallyOwned().SingleInstance();

        foreach (var (instance, serviceTypes) in _instances)
        {
            builder.RegisterInstance(instance).As(serviceTypes.Distinct().ToArray()).ExternallyOwned();
        }

        foreach (var registration in _registrations)
        {
            registration(builder);
        }

        foreach (var assembly in _assemblies)
        {
            builder.RegisterAssemblyModules(assembly);
        }

        foreach (var module in _modules)
        {
            builder.RegisterModule(module);
        }

        builder.RegisterMediator(_assemblies);
    }
}
