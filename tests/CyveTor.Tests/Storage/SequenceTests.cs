using Autofac;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Xunit;

namespace CyveTor.Tests.Storage;

public class SequenceTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task NextValuesIncreaseAndReserveTheirRange()
    {
        var container = await _database.StartAsync();
        var sequence = _database.Sequence(container);
        using var connection = await container.Resolve<ISqlCoreDatabase>().OpenConnectionAsync(CancellationToken.None);

        Assert.Null(await CurrentValueAsync(connection, "test"));
        Assert.Equal(1, await sequence.GetNextValueAsync(connection, "test", 1, true, CancellationToken.None));
        Assert.Equal(2, await sequence.GetNextValueAsync(connection, "test", 1, true, CancellationToken.None));
        // 3 to 7 are reserved for the caller; the next one after them is 8.
        Assert.Equal(3, await sequence.GetNextValueAsync(connection, "test", 5, true, CancellationToken.None));
        Assert.Equal(8, await sequence.GetNextValueAsync(connection, "test", 1, true, CancellationToken.None));
        Assert.Equal(1, await sequence.GetNextValueAsync(connection, "other", 1, true, CancellationToken.None));
        Assert.Equal(8, await CurrentValueAsync(connection, "test"));
    }

    /// <summary>The counter's stored value, read straight from the Sequence table; null when it has no row.</summary>
    private static async Task<int?> CurrentValueAsync(IDatabaseQueryable queryable, string name) =>
        (await queryable.ExecuteScalarAsync(
            "select Value from Sequence where Name = @Name",
            new[] { DbQueryParameter.Create("Name", name) },
            CancellationToken.None)).AsNullableInt32();
}
