using System.Reactive.Subjects;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace CyveTor.Tests.Plugins;

public class PluginLoadTests
{
    [Fact]
    public void ServerPluginFromItsFolderGetsItsServicesAndRegistersItsParts()
    {
        // A plugin folder as the build makes it: plugin.json and the plugin's assembly (this one).
        var pluginsDir = Path.Combine(Path.GetTempPath(), "cyvetor-plugins-" + Guid.NewGuid().ToString("N"));
        var pluginDir = Path.Combine(pluginsDir, "Server.Test");
        Directory.CreateDirectory(pluginDir);
        try
        {
            File.Copy(typeof(PluginLoadTests).Assembly.Location, Path.Combine(pluginDir, "CyveTor.Tests.dll"));
            File.WriteAllText(Path.Combine(pluginDir, "plugin.json"),
                """{ "id": "Test.Plugin", "serviceType": "Server", "assembly": "CyveTor.Tests.dll" }""");

            var builder = new ContainerBuilder();
            builder.RegisterInstance(new PluginManager(pluginsDir));
            builder.RegisterType<ServiceProviderService>().SingleInstance();
            builder.RegisterType<PluginActionDescriptorChangeProvider>().SingleInstance();
            builder.RegisterType<PluginLoadService>();
            builder.RegisterType<PluginServiceProvider>().AsSelf().As<IPluginServiceProvider>().SingleInstance();
            builder.RegisterType<PluginSchedulerRegistry>().SingleInstance();
            builder.RegisterType<TagCombinationPluginStoreObserver>().SingleInstance();
            builder.RegisterInstance(new Subject<PluginServicesRegistering>())
                .As<IObservable<PluginServicesRegistering>>().As<IObserver<PluginServicesRegistering>>();
            builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
            using var container = builder.Build();
            container.Resolve<TagCombinationPluginStoreObserver>().ObservePluginRegistrations();

            // Storage plugins load first: a server plugin is not started then.
            container.Resolve<PluginLoadService>().LoadPlugins(["Storage"]);
            Assert.Null(container.Resolve<IPluginServiceProvider>().GetServiceProvider("Test.Plugin"));

            container.Resolve<PluginLoadService>().LoadPlugins(["Server"]);

            var scheduler = Assert.Single(container.Resolve<PluginSchedulerRegistry>().Schedulers["Test.Plugin"]);
            var services = container.Resolve<IPluginServiceProvider>().GetServiceProvider("Test.Plugin");
            Assert.NotNull(services);
            Assert.Same(scheduler, services.GetRequiredService<TestPluginScheduler>());
            Assert.Equal("Test.Plugin", services.GetRequiredService<PluginContext>().Spec.Id);
            // The server adds its tag-combination store to every plugin's services.
            Assert.True(services.GetRequiredService<IServiceProviderIsService>().IsService(typeof(ITagCombinationStore)));
        }
        finally
        {
            Directory.Delete(pluginsDir, true);
        }
    }
}

public class TestPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services) => services.AddSingleton<TestPluginScheduler>();
}

[Plugin]
public class TestPlugin
{
    public TestPlugin(PluginSchedulerRegistry registry, TestPluginScheduler scheduler) => registry.Register("Test.Plugin", scheduler);
}

public class TestPluginScheduler : IPluginScheduler
{
    public void Start()
    {
    }

    public Task Stop() => Task.CompletedTask;
}
