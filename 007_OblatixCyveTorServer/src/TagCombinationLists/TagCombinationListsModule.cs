using Autofac;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

namespace Oblatix.CyveTor.Server.TagCombinationLists
{
    /// <summary>
    /// The service and updater live per scope; the scheduler, watcher and cache are shared, so
    /// there is a single file watcher and cache for the process.
    /// </summary>
    public class TagCombinationListsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TagCombinationListService>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListFileUpdater>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListFileUpdateScheduler>().SingleInstance();
            builder.RegisterType<TagCombinationListFileWatcher>().SingleInstance();
            builder.RegisterType<TagCombinationListCache>().SingleInstance();
        }
    }
}
