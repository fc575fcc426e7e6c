using Autofac;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using System.Data.Common;
using System.Reflection;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Sequences;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.DocumentDb;
using Shared.Storage.PostgreSql.Sequences;
using Shared.Storage.Sqlite;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Xunit;

namespace CyveTor.Tests.Storage;

/// <summary>
/// An empty PostgreSQL database of its own (CYVETOR_TEST_POSTGRES names the server), dropped at
/// the end, and containers wired as the server's storage startup wires them: the settings select
/// the provider, the storage plugin registers its services, the database is initialised. With the
/// provider SQLite, the database files are made in a data folder of its own, deleted at the end.
/// </summary>
public sealed class PostgreSqlTestDatabase(string provider = PostgreSqlTestDatabase.PostgreSql) : IAsyncLifetime
{
    public const string PostgreSql = "PostgreSql";
    public const string Sqlite = "SQLite";

    internal static readonly string ServerConnectionString =
        Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES") is { Length: > 0 } value
            ? value
            : "Host=127.0.0.1;Username=postgres;Password=postgres;Database=cyvetor_tests";

    private readonly List<IContainer> _containers = new();

    public string DatabaseName { get; } = "cyvetor_test_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The data folder of a SQLite database, where the storage part makes its files.
    /// </summary>
    public string DataDir => Path.Combine(Path.GetTempPath(), DatabaseName);

    public string ConnectionString => provider == Sqlite
        ? new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataDir, "Core.db") }.ConnectionString
        : new NpgsqlConnectionStringBuilder(ServerConnectionString) { Database = DatabaseName }.ConnectionString;

    /// <summary>
    /// The database settings of the provider: SQLite needs no connection string.
    /// </summary>
    public DynamicSettings Settings => provider == Sqlite
        ? DynamicSettings.Empty.Update("database.provider", Sqlite).Update("paths.dataDir", DataDir)
        : DynamicSettings.Empty.Update("database.provider", PostgreSql).Update("database.connectionString", ConnectionString);

    public async Task InitializeAsync()
    {
        if (provider == Sqlite)
        {
            Directory.CreateDirectory(DataDir);
            return;
        }
        await using var connection = await OpenAdminConnectionAsync();
        await using var command = new NpgsqlCommand($"create database {DatabaseName}", connection);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var container in _containers)
            await container.DisposeAsync();
        if (provider == Sqlite)
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(DataDir, recursive: true);
            return;
        }
        NpgsqlConnection.ClearAllPools();
        await using var connection = await OpenAdminConnectionAsync();
        await using var command = new NpgsqlCommand($"drop database if exists {DatabaseName} with (force)", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A server's container, its storage configured from the settings (database.provider); with
    /// initialize, the storage startup services have run as at a server start.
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
        appSettings.AddReadOnlySource(new MemorySettingsSource(Settings));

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
    /// Loads the storage plugins (PostgreSQL and SQLite) as PluginLoadService does, from plugin
    /// folders laid out as the build lays them out beside the server.
    /// </summary>
    public static Assembly[] LoadStoragePlugin() => StoragePlugin.Value;

    public static string PluginsDir => Path.Combine(Path.GetTempPath(), "cyvetor-test-plugins-" + Environment.ProcessId);

    private static readonly Lazy<Assembly[]> StoragePlugin = new(() =>
    {
        var pluginsDir = PluginsDir;
        var bin = Path.GetDirectoryName(typeof(PostgreSqlTestDatabase).Assembly.Location)!;
        var project = bin;
        while (!File.Exists(Path.Combine(project, "Shared.Storage.PostgreSql", "plugin.json")))
            project = Path.GetDirectoryName(project) ?? throw new InvalidOperationException("Shared.Storage.PostgreSql not found above " + bin);
        foreach (var (folder, name) in new[] { ("Shared.Storage.PostgreSql", "PostgreSql"), ("Shared.Storage.Sqlite", "Sqlite") })
        {
            var pluginDir = Directory.CreateDirectory(Path.Combine(pluginsDir, "Storage." + name)).FullName;
            File.Copy(Path.Combine(project, folder, "plugin.json"), Path.Combine(pluginDir, "plugin.json"), true);
            File.Copy(Path.Combine(bin, $"Shared.Storage.{name}.dll"), Path.Combine(pluginDir, $"Shared.Storage.{name}.dll"), true);
        }
        return new ServiceProviderService(new PluginManager(pluginsDir)).LoadAndRegisterServiceProviders(null, ["Storage"]).ToArray();
    });

    /// <summary>
    /// The sequence of the provider's storage part, as its document database uses it.
    /// </summary>
    public ISqlSequence Sequence(IComponentContext context) =>
        provider == Sqlite ? context.Resolve<SqliteSequence>() : context.Resolve<PostgreSqlSequence>();

    /// <summary>
    /// Registers the updaters of a database name in the core database, as the provider's storage
    /// part registers its own.
    /// </summary>
    public void RegisterDatabaseUpdater(ContainerBuilder builder, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
    {
        if (provider == Sqlite)
            builder.RegisterSqliteDatabaseUpdater(c => c.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo, databaseName, updaters);
        else
            builder.RegisterPostgreSqlDatabaseUpdater(c => c.Resolve<PostgreSqlDocumentDatabaseConnectionInfoProvider>().ConnectionInfo, databaseName, updaters);
    }

    /// <summary>
    /// The names of the (core) database's tables, in lower case.
    /// </summary>
    public async Task<string[]> TablesAsync()
    {
        await using DbConnection connection = provider == Sqlite ? new SqliteConnection(ConnectionString) : new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = provider == Sqlite
            ? "select lower(name) from sqlite_master where type = 'table'"
            : "select lower(table_name) from information_schema.tables where table_schema = 'public'";
        var tables = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            tables.Add(reader.GetString(0));
        return tables.ToArray();
    }

    /// <summary>
    /// A value read from the (core) database, with a connection of its own.
    /// </summary>
    public async Task<T?> ScalarAsync<T>(string sql)
    {
        await using DbConnection connection = provider == Sqlite ? new SqliteConnection(ConnectionString) : new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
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
