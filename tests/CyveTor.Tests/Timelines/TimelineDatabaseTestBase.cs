using System.Data;
using Autofac;
using Npgsql;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// A PostgreSQL database of its own per test, with the timeline services wired as the storage
/// plugin registers them and its databases initialised.
/// </summary>
public abstract class TimelineDatabaseTestBase : IAsyncLifetime
{
    private readonly string _databaseName = "cyvetor_tl_" + Guid.NewGuid().ToString("N")[..12];
    private string _adminConnectionString = null!;
    protected IContainer _container = null!;

    protected ITimelineService Service => _container.Resolve<ITimelineService>();

    /// <summary>More registrations of a test class that tests more parts.</summary>
    protected virtual void Register(ContainerBuilder builder)
    {
    }

    protected static readonly SystemEnvironment Device = new() { { "environmentId", "device-1" }, { "deviceName", "Laptop" } };

    public async Task InitializeAsync()
    {
        _adminConnectionString = Environment.GetEnvironmentVariable("CYVETOR_TEST_POSTGRES")
                                 ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=cyvetor_tests";
        var admin = new NpgsqlConnectionStringBuilder(_adminConnectionString) { Database = "postgres" };
        await using (var connection = new NpgsqlConnection(admin.ConnectionString))
        {
            await connection.OpenAsync();
            await new NpgsqlCommand($"create database {_databaseName}", connection).ExecuteNonQueryAsync();
        }

        var settings = new GlobalAppSettings();
        settings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty
            .Update("database.provider", "PostgreSql")
            .Update("database.connectionString",
                new NpgsqlConnectionStringBuilder(_adminConnectionString) { Database = _databaseName }.ConnectionString)));

        var builder = new ContainerBuilder();
        builder.RegisterInstance(settings);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().SingleInstance();
        builder.RegisterModule<DatabaseInitializationModule>();
        builder.RegisterModule<TimelinesModule>();
        builder.RegisterModule<TimelineEntitiesModule>();
        Register(builder);
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>)).As(typeof(Microsoft.Extensions.Logging.ILogger<>));
        new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
        new PostgreSqlChangeLogIndexDatabaseServiceProvider().RegisterServices(builder);
        _container = builder.Build();

        await _container.Resolve<DatabaseInitializationService>().InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _container.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        var admin = new NpgsqlConnectionStringBuilder(_adminConnectionString) { Database = "postgres" };
        await using var connection = new NpgsqlConnection(admin.ConnectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand($"drop database if exists {_databaseName} with (force)", connection).ExecuteNonQueryAsync();
    }

    protected static EntityValues Values(params (string Key, object Value)[] values) =>
        new(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());

    protected Task<Timeline> CreateTagTimelineAsync(string key) =>
        Service.CreateTimelineAsync(CreateTimeline.ServerMaster(key, null, Device, 7, "Tags", ChangeLogSchemas.Tag, null, Device));
}
