/*
 * Registers the tag combination list types with Autofac. The service and file updater are created
 * per lifetime scope, while the scheduler, watcher and cache are single instances shared by all
 * scopes. Each Rx subject is registered once as both observable and observer, so publishers and
 * subscribers resolve the same object.
 */
using Autofac;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

namespace Oblatix.CyveTor.Server.TagCombinationLists
{
    public class TagCombinationListsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TagCombinationListService>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListFileUpdater>().InstancePerLifetimeScope();
            // Single instance, so the single watcher and every scope's callers feed the same
            // scheduler.
            builder.RegisterType<TagCombinationListFileUpdateScheduler>().SingleInstance();
            builder.RegisterType<TagCombinationListFileWatcher>().SingleInstance();
            builder.RegisterType<TagCombinationListCache>().SingleInstance();
            // One subject carries source settings changes from the service to the startup
            // service's watcher, and file update checks to whoever waits for them.
            builder.RegisterInstance(new System.Reactive.Subjects.Subject<TagCombinationListSourceSettingsChanged>())
                .As<IObservable<TagCombinationListSourceSettingsChanged>>()
                .As<IObserver<TagCombinationListSourceSettingsChanged>>();
            // Same pattern for file update check results: one shared subject for publishers and
            // subscribers.
            builder.RegisterInstance(new System.Reactive.Subjects.Subject<TagCombinationListFileUpdateCheckComplete>())
                .As<IObservable<TagCombinationListFileUpdateCheckComplete>>()
                .As<IObserver<TagCombinationListFileUpdateCheckComplete>>();
        }
    }
}
