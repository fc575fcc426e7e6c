/*
 * Registers the plugin services with Autofac, mostly as single instances so every consumer shares
 * the same registries, providers and stores.
 */
using Autofac;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.DocumentDb;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Oblatix.CyveTor.Server.Plugins;

public class PluginsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // No lifetime is given, so Autofac creates a new instance for each resolution.
        builder.RegisterType<PluginLoadService>();
        builder.RegisterType<PluginStaticFileRootProvider>().SingleInstance();
        builder.RegisterType<PluginFileProvider>().SingleInstance();
        builder.RegisterType<PluginServiceProvider>().AsSelf().As<Shared.Plugins.IPluginServiceProvider>().SingleInstance();
        // Exposed both as itself and as IActionDescriptorChangeProvider so the instance MVC
        // watches is the one plugin code can call NotifyChanged on.
        builder.RegisterType<PluginActionDescriptorChangeProvider>().AsSelf().As<IActionDescriptorChangeProvider>()
            .SingleInstance();

        builder.RegisterType<ConnectionRegistry>().SingleInstance();
        builder.RegisterType<StartingTagsValidator>().SingleInstance();

        builder.RegisterType<TagSourceRegistry>().SingleInstance();
        builder.RegisterType<TagSourceService>().SingleInstance();

        builder.RegisterType<PluginSchedulerRegistry>().SingleInstance();

        builder.RegisterType<TagCombinationListDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<TagCombinationPluginStoreObserver>().SingleInstance();
        // One Subject is registered as both observable and observer, so whatever is pushed into
        // the observer reaches every subscriber of the observable.
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<Shared.Plugins.PluginServicesRegistering>())
            .As<IObservable<Shared.Plugins.PluginServicesRegistering>>()
            .As<IObserver<Shared.Plugins.PluginServicesRegistering>>();
    }
}
