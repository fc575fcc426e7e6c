using Autofac;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The shared library's own registrations. The container configurator loads every Autofac module
/// of the shared assembly; the other areas of the library register their classes through modules
/// of their own.
/// </summary>
public class SharedModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<StartupServiceController>().SingleInstance();
    }
}
