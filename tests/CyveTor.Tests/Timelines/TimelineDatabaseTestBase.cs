using System.Data;
using Autofac;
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
using Shared.Storage.Sqlite.Timelines;
using Shared.Storage.Sqlite.Timelines.ChangeLogs;
using CyveTor.Tests.Storage;
using Oblatix.CyveTor.Shared.Databases;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// A database of its own per test, with the timeline services wired as the storage plugin
/// registers them and its databases initialised.
/// </summary>
public abstract class TimelineDatabaseTestBase : IAsyncLifetime
{
    private PostgreSqlTestDatabase _database = null!;
    protected IContainer _container = null!;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    protected ITimelineService Service => _container.Resolve<ITimelineService>();

    /// <summary>More registrations of a test class that tests more parts.</summary>
    protected virtual void Register(ContainerBuilder builder)
    {
    }

    protected static readonly SystemEnvironment Device = new() { { "environmentId", "device-1" }, { "deviceName", "Laptop" } };

    public async Task InitializeAsync()
    {
        _database = new PostgreSqlTestDatabase(Provider);
        await _database.InitializeAsync();

        var settings = new GlobalAppSettings();
        settings.AddReadOnlySource(new MemorySettingsSource(_database.Settings));

        var builder = new ContainerBuilder();
        builder.RegisterInstance(settings);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>().SingleInstance();
        builder.RegisterModule<DatabaseInitializationModule>();
        builder.RegisterModule<TimelinesModule>();
        builder.RegisterModule<TimelineEntitiesModule>();
        Register(builder);
        builder.RegisterGeneric(typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>)).As(typeof(Microsoft.Extensions.Logging.ILogger<>));
        IDatabaseServiceProvider[] storage = Provider == PostgreSqlTestDatabase.Sqlite
            ? [new SqliteTimelineDatabaseServiceProvider(), new SqliteChangeLogIndexDatabaseServiceProvider()]
            : [new PostgreSqlTimelineDatabaseServiceProvider(), new PostgreSqlChangeLogIndexDatabaseServiceProvider()];
        foreach (var part in storage)
            part.RegisterServices(builder);
        _container = builder.Build();

        await _container.Resolve<DatabaseInitializationService>().InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _container.DisposeAsync();
        await _database.DisposeAsync();
    }

    protected static EntityValues Values(params (string Key, object Value)[] values) =>
        new(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());

    protected Task<Timeline> CreateTagTimelineAsync(string key) =>
        Service.CreateTimelineAsync(CreateTimeline.ServerMaster(key, null, Device, 7, "Tags", ChangeLogSchemas.Tag, null, Device));
}
