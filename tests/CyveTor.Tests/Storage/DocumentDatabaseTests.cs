using System.Data;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Xunit;

namespace CyveTor.Tests.Storage;

public class DocumentDatabaseTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);
    private DocumentDatabase _documents = null!;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        // xunit does not dispose a test class whose initialisation failed: the database is
        // dropped here then.
        IContainer container;
        try
        {
            container = await _database.StartAsync();
        }
        catch
        {
            await _database.DisposeAsync();
            throw;
        }
        _documents = container.Resolve<DocumentDatabase>();
        _documents.Configure(DocumentConfiguration.Create<Note>()
            .SetDocumentType("Note")
            .SetId(n => n.Id, false)
            .SetKey(n => n.Key)
            .SetComputedIndex(n => n.Topic)
            .SetComputedOwner(n => n.UserId.ToString())
            .DoNotSerialize(n => n.UserId)
            .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .DoNotSerialize(n => n.Timestamp)
            .SetUpdateDocumentMetadata((n, m) =>
            {
                n.Id = int.Parse(m.Id);
                n.UserId = int.Parse(m.Owner!);
                n.Timestamp = m.Timestamp;
                return n;
            }));
    }

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task DocumentIsFoundByKeyIndexAndOwnerUpdatedWithItsTimestampRefusedWithAStaleOneAndDeleted()
    {
        var created = await _documents.CreateAsync(new Note { Key = "n-1", Topic = "work", UserId = 7, Text = "first" });
        await _documents.CreateAsync(new Note { Key = "n-2", Topic = "home", UserId = 8, Text = "other" });

        Assert.Equal(1, created.Id);
        Assert.NotNull(created.Timestamp);
        Assert.Equal("first", Assert.Single(await _documents.GetAsync<Note>(DocumentQuery.All.WithKey("n-1")).ToArrayAsync()).Text);
        Assert.Equal("n-1", Assert.Single(await _documents.GetAsync<Note>(DocumentQuery.All.WithIndex("work")).ToArrayAsync()).Key);
        var byOwner = Assert.Single(await _documents.GetAsync<Note>(DocumentQuery.All.WithOwner("7")).ToArrayAsync());
        Assert.Equal((1, 7, created.Timestamp), (byOwner.Id, byOwner.UserId, byOwner.Timestamp));

        var updated = await _documents.UpdateAsync(new Note { Id = 1, Key = "n-1", Topic = "work", UserId = 7, Text = "second", Timestamp = created.Timestamp });
        Assert.NotEqual(created.Timestamp, updated.Timestamp);
        Assert.Equal("second", (await _documents.GetAsync<Note>(DocumentQuery.All.WithIds("1")).SingleAsync()).Text);

        // The first timestamp is stale now: someone else's update came in between.
        await Assert.ThrowsAsync<DBConcurrencyException>(() =>
            _documents.UpdateAsync(new Note { Id = 1, Key = "n-1", Topic = "work", UserId = 7, Text = "lost", Timestamp = created.Timestamp }));
        Assert.Equal("second", (await _documents.GetAsync<Note>(DocumentQuery.All.WithIds("1")).SingleAsync()).Text);

        Assert.Equal(1, await _documents.DeleteAsync<Note>(DocumentQuery.All.WithIds("1")));
        Assert.Empty(await _documents.GetAsync<Note>(DocumentQuery.All.WithKey("n-1")).ToArrayAsync());
        Assert.Single(await _documents.GetAsync<Note>(DocumentQuery.All).ToArrayAsync());
    }

    [Fact]
    public async Task ADocumentWithATakenKeyIsRefusedAndATransactionNotCommittedLeavesNothing()
    {
        await _documents.CreateAsync(new Note { Key = "same", Topic = "t", UserId = 1, Text = "a" });
        await Assert.ThrowsAsync<DBConcurrencyException>(() => _documents.CreateAsync(new Note { Key = "same", Topic = "t", UserId = 2, Text = "b" }));

        using (var transaction = await _documents.BeginTransactionAsync())
        {
            await transaction.CreateAsync(new Note { Key = "uncommitted", Topic = "t", UserId = 1, Text = "c" });
            Assert.Single(await transaction.GetAsync<Note>(DocumentQuery.All.WithKey("uncommitted")).ToArrayAsync());
        }
        Assert.Empty(await _documents.GetAsync<Note>(DocumentQuery.All.WithKey("uncommitted")).ToArrayAsync());
    }

    public class Note
    {
        public int Id { get; set; }
        public string Key { get; set; } = "";
        public string Topic { get; set; } = "";
        public int UserId { get; set; }
        public string Text { get; set; } = "";
        public string? Timestamp { get; set; }
    }
}
