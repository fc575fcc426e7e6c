using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.StartupServices;
using Xunit;

namespace CyveTor.Tests.Storage;

public class InitDbStartupTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    /// <summary>
    /// The server's first startup services, in their order: the storage plugins are loaded from
    /// the plugins folder, the configured provider's services registered, the database
    /// initialised; with initdb the startup stops at ServerDatabaseInitializationService.
    /// </summary>
    [Fact]
    public async Task InitDbLoadsTheStoragePluginCreatesTheSchemaAndStopsTheStartup()
    {
        PostgreSqlTestDatabase.LoadStoragePlugin();
        var container = _database.Build(b =>
        {
            b.RegisterInstance(new PluginManager(PostgreSqlTestDatabase.PluginsDir));
            b.RegisterInstance(new ServerStartupArguments(["initdb"]));
            b.RegisterType<PluginActionDescriptorChangeProvider>().SingleInstance();
            b.RegisterType<PluginLoadService>();
        });
        var registry = new StartupServiceRegistry()
            .Add<PluginStartupService>()
            .AddStorageServices()
            .Add<ServerDatabaseInitializationService>();

        var controller = container.Resolve<StartupServiceController>();
        Assert.Equal(StartupServiceStartResult.WaitNext, await controller.StartAllServicesAsync(registry));
        Assert.All(controller.Results, r => Assert.Null(r.Error));
        Assert.Equal("1.0.31.0", await _database.ScalarAsync<string>("select Value from Registry where RegistryKey = 'DatabaseVersion.Document'"));
        Assert.Null(container.Resolve<DatabaseUpgrades>().Get("Core", "Document").FromVersion);
    }
}
