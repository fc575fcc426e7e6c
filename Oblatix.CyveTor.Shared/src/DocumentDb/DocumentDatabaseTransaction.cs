using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Document operations in one database transaction; reads see the transaction's own writes.
/// Disposing it without CommitAsync rolls everything back.
/// </summary>
public sealed class DocumentDatabaseTransaction : IDisposable
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly IDatabaseTransaction _transaction;

    internal DocumentDatabaseTransaction(DocumentDatabase documentDatabase, IDatabaseTransaction transaction)
    {
        _documentDatabase = documentDatabase;
        _transaction = transaction;
    }

    public async IAsyncEnumerable<T> GetAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default) where T : class
    {
        var documents = await _documentDatabase.Operations.GetAsync(_transaction, _documentDatabase.GetConfiguration<T>(), query, cancellationToken).ConfigureAwait(false);
        foreach (var document in documents)
            yield return document;
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default) where T : class
    {
        var metadata = await _documentDatabase.Operations.GetMetadataAsync(_transaction, _documentDatabase.GetConfiguration<T>().DocumentType, query, cancellationToken).ConfigureAwait(false);
        foreach (var item in metadata)
            yield return item;
    }

    public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
        => _documentDatabase.Operations.CreateAsync(_transaction, _documentDatabase.GetConfiguration<T>(), document, cancellationToken);

    public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
        => _documentDatabase.Operations.UpdateAsync(_transaction, _documentDatabase.GetConfiguration<T>(), document, cancellationToken);

    public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class
        => _documentDatabase.Operations.DeleteAsync(_transaction, _documentDatabase.GetConfiguration<T>().DocumentType, query, cancellationToken);

    public Task<bool> DeleteAsync<T>(T document, CancellationToken cancellationToken = default) where T : class
        => _documentDatabase.Operations.DeleteAsync(_transaction, _documentDatabase.GetConfiguration<T>(), document, cancellationToken);

    public Task CommitAsync(CancellationToken cancellationToken = default) => _transaction.CommitAsync(cancellationToken);

    public void Dispose() => _transaction.Dispose();
}
