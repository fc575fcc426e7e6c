using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using System.Reflection;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace CyveTor.Tests.Storage;

/// <summary>
/// An empty PostgreSQL database of its own (CYVETOR_TEST_POSTGRES names the server), dropped at
/// the end, and containers wired as the server's storage startup wires them: the settings select
/// the provider, the storage plugin registers its services, the database is initialised.
/// </summary>
public sealed class PostgreSqlTestDatabase : IAsyncLifetime
{
    private static readonly string ServerConnectionString =
        Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES") is { Length: > 0 } value
            ? value
            : "Host=127.0.0.1;Username=postgres;Password=postgres;Database=cyvetor_tests";

    private readonly List<IContainer> _containers = new();

    public string DatabaseName { get; } = "cyvetor_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = DatabaseName }.ConnectionString;

    public async Task InitializeAsync()
    {
        await using var connection = await OpenAdminConnectionAsync();
        await using var command = new NpgsqlCommand($"create database {DatabaseName}", connection);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var container in _containers)
            await container.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = await OpenAdminConnectionAsync();
        await using var command = new NpgsqlCommand($"drop database if exists {DatabaseName} with (force)", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A server's container, its storage configured from the settings (database.provider
    /// PostgreSql); with initialize, the storage startup services have run as at a server start.
    /// </summary>
    public async Task<IContainer> StartAsync(bool initialize = true, Action<ContainerBuilder>? registerStorage = null)
    {
        LoadStoragePlugin();
        var container = Build();
        var appSettings = container.Resolve<GlobalAppSettings>();
        await new StorageConfigurationStartupService(container, appSettings).StartAsync(CancellationToken.None);
        if (registerStorage != null)
        {
            var update = new ContainerBuilder();
            registerStorage(update);
            update.UpdateContainer(container);
        }
        if (initialize)
        {
            // DatabaseInitializationStartupService's steps, less the configuration of every
            // document store of the server (those need the whole server).
            await container.Resolve<DatabaseInitializationService>().InitializeAsync();
            var settingsSource = container.Resolve<DatabaseSettingsSource>();
            await settingsSource.RefreshAsync(CancellationToken.None);
            appSettings.SetSourceUpdater(settingsSource);
        }
        return container;
    }

    /// <summary>
    /// A server's root container as the container configurator builds it: the settings, every
    /// module of the shared library, and whatever else is given.
    /// </summary>
    public IContainer Build(Action<ContainerBuilder>? register = null)
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty
            .Update("database.provider", "PostgreSql")
            .Update("database.connectionString", ConnectionString)));

        var builder = new ContainerBuilder();
        IContainer? container = null;
        builder.EnableContainerUpdates();
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned().SingleInstance();
        builder.RegisterInstance(appSettings);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        // As the server's container configurator does: every module of the shared library.
        builder.RegisterAssemblyModules(typeof(SharedModule).Assembly);
        builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        register?.Invoke(builder);
        container = builder.Build();
        _containers.Add(container);
        return container;
    }

    /// <summary>
    /// Loads the PostgreSQL storage plugin as PluginLoadService does, from a plugin folder laid out
    /// as the build lays it out beside the server.
    /// </summary>
    public static Assembly[] LoadStoragePlugin() => StoragePlugin.Value;

    public static string PluginsDir => Path.Combine(Path.GetTempPath(), "cyvetor-test-plugins-" + Environment.ProcessId);

    private static readonly Lazy<Assembly[]> StoragePlugin = new(() =>
    {
        var pluginsDir = PluginsDir;
        var pluginDir = Path.Combine(pluginsDir, "Storage.PostgreSql");
        Directory.CreateDirectory(pluginDir);
        var bin = Path.GetDirectoryName(typeof(PostgreSqlTestDatabase).Assembly.Location)!;
        var project = bin;
        while (!File.Exists(Path.Combine(project, "005_SharedStoragePostgreSql", "plugin.json")))
            project = Path.GetDirectoryName(project) ?? throw new InvalidOperationException("005_SharedStoragePostgreSql not found above " + bin);
        File.Copy(Path.Combine(project, "005_SharedStoragePostgreSql", "plugin.json"), Path.Combine(pluginDir, "plugin.json"), true);
        File.Copy(Path.Combine(bin, "Shared.Storage.PostgreSql.dll"), Path.Combine(pluginDir, "Shared.Storage.PostgreSql.dll"), true);
        return new ServiceProviderService(new PluginManager(pluginsDir)).LoadAndRegisterServiceProviders(null, ["Storage"]).ToArray();
    });

    public async Task<T?> ScalarAsync<T>(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        var value = await command.ExecuteScalarAsync();
        return value is null or DBNull ? default : (T)Convert.ChangeType(value, typeof(T));
    }

    private static async Task<NpgsqlConnection> OpenAdminConnectionAsync()
    {
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }
}
