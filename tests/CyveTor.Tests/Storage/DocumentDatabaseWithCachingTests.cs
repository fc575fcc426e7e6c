using System.Data;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Xunit;

namespace CyveTor.Tests.Storage;

public class DocumentDatabaseWithCachingTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);
    private DocumentDatabaseWithCaching<Item, int, Item> _items = null!;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        // xunit does not dispose a test class whose initialisation failed: the database is
        // dropped here then.
        try
        {
            _items = Create(await _database.StartAsync());
        }
        catch
        {
            await _database.DisposeAsync();
            throw;
        }
    }

    public Task DisposeAsync() => _database.DisposeAsync();

    private static DocumentDatabaseWithCaching<Item, int, Item> Create(IContainer container) =>
        container.Resolve<DocumentDatabaseWithCachingFactory>().Create(DocumentDatabaseWithCachingConfiguration.Create(
            DocumentConfiguration.Create<Item>()
                .SetDocumentType("Item")
                .SetId(i => i.Id, false)
                .SetComputedTimestamp(i => i.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(i => i.Timestamp)
                .SetUpdateDocumentMetadata((i, m) =>
                {
                    i.Id = int.Parse(m.Id);
                    i.Timestamp = m.Timestamp;
                    return i;
                }),
            i => i, int.Parse, i => i, id => id.ToString(), i => i.Id, i => RandomSequence.Parse(i.Timestamp), _ => default,
            TimeSpan.FromMinutes(5)));

    [Fact]
    public async Task ABatchIsWrittenWholeOrNotAtAllAndTheCacheFollowsTheDatabase()
    {
        var first = await _items.CreateAsync(new Item { Name = "first" });
        Assert.Equal("first", (await _items.GetSingleAsync(first.Id))!.Name);

        var saved = await _items.ExecuteBatchAsync([
            DocumentDatabaseBatchCommand.Delete(first),
            DocumentDatabaseBatchCommand.Create(new Item { Name = "second" })]);
        Assert.Equal(["second"], (await _items.GetAllAsync()).Select(i => i.Name));

        // The stale update fails, so the create before it in the batch is rolled back as well.
        var stale = new Item { Id = saved[0].Id, Name = "lost", Timestamp = RandomSequence.Zero.Next().Format() };
        await Assert.ThrowsAsync<DBConcurrencyException>(() => _items.ExecuteBatchAsync([
            DocumentDatabaseBatchCommand.Create(new Item { Name = "third" }),
            DocumentDatabaseBatchCommand.Update(stale)]));
        Assert.Equal(["second"], (await _items.GetAllAsync()).Select(i => i.Name));

        // Another server's store reads the same documents.
        Assert.Equal(["second"], (await Create(await _database.StartAsync()).GetAllAsync()).Select(i => i.Name));
    }

    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Timestamp { get; set; }
    }
}
