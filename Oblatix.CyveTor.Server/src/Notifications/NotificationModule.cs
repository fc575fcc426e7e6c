/*
 * Wires the notification types into Autofac. One Subject instance serves as both observable and
 * observer, so events published by NotificationDatabase reach every subscriber.
 */
using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    // Registered both as itself and as IDocumentDatabase, so the service and whatever calls
    // Configure share one instance.
    builder.RegisterType<NotificationDatabase>()
      .AsSelf()
      .As<IDocumentDatabase>()
      .SingleInstance();

    builder.RegisterType<NotificationService>()
      .InstancePerLifetimeScope();
    
    builder.RegisterType<NotificationsSavedService>()
      .SingleInstance();
    
    builder.RegisterType<LongRunningTaskRunner>()
      .SingleInstance();

    builder.RegisterType<LongRunningTaskCancellationManager>()
      .SingleInstance();

    builder.RegisterInstance(new System.Reactive.Subjects.Subject<NotificationsSaved>())
        .As<IObservable<NotificationsSaved>>()
        .As<IObserver<NotificationsSaved>>();
  }
}
