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

        // One subject per event type carries events from the class that reports them
        // (IObserver<T>) to those that listen (IObservable<T>), e.g. LeaveSaved or
        // NotificationsSaved. Modules that register a subject of their own keep it.
        builder.RegisterGeneric(typeof(System.Reactive.Subjects.Subject<>))
            .As(typeof(IObservable<>))
            .As(typeof(IObserver<>))
            .SingleInstance();
    }
}
