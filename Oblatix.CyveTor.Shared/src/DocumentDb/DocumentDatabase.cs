using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Documents by id, key, index value and owner, with timestamps, in the Document table of one
/// database. Each document type is configured once with Configure before use.
/// </summary>
public class DocumentDatabase
{
    private readonly ISqlDatabaseProvider _databaseProvider;
    private readonly SqlConnectionInfo _connectionInfo;
    private readonly ConcurrentDictionary<Type, object> _configurations = new();

    internal DocumentOperations Operations { get; }

    public string ConnectionInfoKey => _connectionInfo.Key ?? _connectionInfo.DatabaseType ?? "";

    public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase sqlDocumentDatabase, SqlConnectionInfo connectionInfo)
    {
        _databaseProvider = databaseProvider;
        _connectionInfo = connectionInfo;
        Operations = new DocumentOperations(sqlDocumentDatabase, databaseProvider);
    }

    internal ISqlDatabase Database => _databaseProvider.GetDatabase(_connectionInfo);

    public void Configure<T>(DocumentConfiguration<T> configuration) where T : class
    {
        _configurations[typeof(T)] = configuration;
    }

    internal DocumentConfiguration<T> GetConfiguration<T>() where T : class
    {
        return _configurations.TryGetValue(typeof(T), out var configuration)
            ? (DocumentConfiguration<T>)configuration
            : throw new InvalidOperationException($"Document type {typeof(T).Name} is not configured");
    }

    public async IAsyncEnumerable<T> GetAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default) where T : class
    {
        T[] documents;
        using (var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            documents = await Operations.GetAsync(connection, GetConfiguration<T>(), query, cancellationToken).ConfigureAwait(false);
        foreach (var document in documents)
            yield return document;
    }

    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class
        => GetMetadataAsync(GetConfiguration<T>().DocumentType, query, cancellationToken);

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentType, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        DocumentMetadata[] metadata;
        using (var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            metadata = await Operations.GetMetadataAsync(connection, documentType, query, cancellationToken).ConfigureAwait(false);
        foreach (var item in metadata)
            yield return item;
    }

    public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
        => InTransactionAsync(t => Operations.CreateAsync(t, GetConfiguration<T>(), document, cancellationToken), cancellationToken);

    public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
        => InTransactionAsync(t => Operations.UpdateAsync(t, GetConfiguration<T>(), document, cancellationToken), cancellationToken);

    public async Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await Operations.DeleteAsync(connection, GetConfiguration<T>().DocumentType, query, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
    {
        using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await Operations.DeleteAsync(connection, GetConfiguration<T>(), document, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DocumentDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        return new DocumentDatabaseTransaction(this, transaction);
    }

    private async Task<TResult> InTransactionAsync<TResult>(Func<IDatabaseTransaction, Task<TResult>> action, CancellationToken cancellationToken)
    {
        using var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        var result = await action(transaction).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }
}
