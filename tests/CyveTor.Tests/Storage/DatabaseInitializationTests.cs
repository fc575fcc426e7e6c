using Autofac;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb;
using Xunit;

namespace CyveTor.Tests.Storage;

public class DatabaseInitializationTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task AnEmptyDatabaseGetsItsSchemaAndTheNextStartLeavesIt()
    {
        var first = await _database.StartAsync();
        var documents = first.Resolve<DocumentDatabase>();
        var created = first.Resolve<DatabaseUpgrades>().Get(documents.ConnectionInfoKey, "Document");
        Assert.Null(created.FromVersion);
        Assert.Equal(new Version(1, 0, 31, 0), created.ToVersion);
        Assert.Subset((await _database.TablesAsync()).ToHashSet(), new HashSet<string> { "document", "sequence", "registry" });
        Assert.Equal("1.0.31.0", await _database.ScalarAsync<string>("select Value from Registry where RegistryKey = 'DatabaseVersion.Document'"));

        var second = await _database.StartAsync();
        var kept = second.Resolve<DatabaseUpgrades>().Get(documents.ConnectionInfoKey, "Document");
        Assert.Equal(kept.ToVersion, kept.FromVersion);
        Assert.Equal("1.0.31.0", await _database.ScalarAsync<string>("select Value from Registry where RegistryKey = 'DatabaseVersion.Document'"));
    }

    [Fact]
    public async Task UpdatersRunInVersionOrderOnceEach()
    {
        var log = new List<Version>();
        void Register(ContainerBuilder builder, params int[] minors) =>
            _database.RegisterDatabaseUpdater(builder, "Test",
                minors.Select(m => (ISqlDatabaseVersionUpdater)new RecordingUpdater(new Version(1, m), log)).ToArray());

        await _database.StartAsync(registerStorage: b => Register(b, 2, 0, 1));
        Assert.Equal([new Version(1, 0), new Version(1, 1), new Version(1, 2)], log);
        Assert.Equal(1, await _database.ScalarAsync<int>("select count(*) from test_steps"));

        // A later server knows one more version: only that one runs.
        log.Clear();
        await _database.StartAsync(registerStorage: b => Register(b, 0, 1, 2, 3));
        Assert.Equal([new Version(1, 3)], log);

        // A server older than the database refuses it and changes nothing.
        log.Clear();
        var old = await _database.StartAsync(initialize: false, registerStorage: b => Register(b, 0, 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => old.Resolve<DatabaseInitializationService>().InitializeAsync());
        Assert.Empty(log);
    }

    private sealed class RecordingUpdater(Version version, List<Version> log) : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = version;

        public async Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            if (Version == new Version(1, 0))
                await queryable.ExecuteNonQueryAsync("create table test_steps (id int)", cancellationToken);
            await queryable.ExecuteNonQueryAsync("insert into test_steps (id) values (@Id)", [DbQueryParameter.Create("Id", Version.Minor)], cancellationToken);
            if (Version.Minor > 0)
                await queryable.ExecuteNonQueryAsync("delete from test_steps where id < @Id", [DbQueryParameter.Create("Id", Version.Minor)], cancellationToken);
            log.Add(Version);
        }
    }
}
