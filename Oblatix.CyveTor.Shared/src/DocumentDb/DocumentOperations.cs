using System.Data;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// The document operations on one connection or transaction, shared by DocumentDatabase and
/// DocumentDatabaseTransaction.
/// </summary>
internal sealed class DocumentOperations(SqlDocumentDatabase sqlDocumentDatabase, ISqlDatabaseProvider databaseProvider)
{
    public async Task<T[]> GetAsync<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, DocumentQuery query, CancellationToken cancellationToken) where T : class
    {
        var rows = await sqlDocumentDatabase.QueryAsync(queryable, configuration.DocumentType, query, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => configuration.Load(r.Content, r.Metadata)).ToArray();
    }

    public Task<DocumentMetadata[]> GetMetadataAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        => sqlDocumentDatabase.QueryMetadataAsync(queryable, documentType, query, cancellationToken);

    public Task<int> DeleteAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        => sqlDocumentDatabase.DeleteAsync(queryable, documentType, query, cancellationToken);

    /// <summary>
    /// Inserts the object as a new document; a numeric id of 0 is drawn from the sequence first.
    /// A document of the same id or key makes it fail with DBConcurrencyException. Returns the
    /// object as it now reads from the database.
    /// </summary>
    public async Task<T> CreateAsync<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, T entity, CancellationToken cancellationToken) where T : class
    {
        if (configuration.SetGeneratedId != null && configuration.UseSequence && configuration.GetId!(entity) is null or "0")
        {
            var id = await sqlDocumentDatabase.GetNextIdAsync(queryable, configuration.DocumentType, cancellationToken).ConfigureAwait(false);
            configuration.SetGeneratedId(entity, id);
        }

        var timestamp = configuration.NextTimestamp != null
            ? configuration.NextTimestamp(RandomSequence.Zero.Format())
            : RandomSequence.Zero.Next().Format();
        var row = CreateRow(configuration, entity, timestamp);
        try
        {
            await sqlDocumentDatabase.CreateAsync(queryable, configuration.DocumentType, row, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (databaseProvider.GetExceptionType(ex) == SqlDatabaseExceptionType.UniqueConstraintViolation)
        {
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{row.Metadata.Id} already exists", ex);
        }
        return configuration.Load(row.Content, row.Metadata);
    }

    /// <summary>
    /// Overwrites the stored document of the object's id. When the type has a timestamp and the
    /// object carries one, the update is refused with DBConcurrencyException unless it is the
    /// stored timestamp (someone else changed the document since it was read). A missing document
    /// is refused the same way.
    /// </summary>
    public async Task<T> UpdateAsync<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, T entity, CancellationToken cancellationToken) where T : class
    {
        var id = GetId(configuration, entity);
        var expectedTimestamp = configuration.GetTimestamp?.Invoke(entity);
        string newTimestamp;
        if (expectedTimestamp != null)
        {
            newTimestamp = configuration.NextTimestamp!(expectedTimestamp);
        }
        else
        {
            var current = (await sqlDocumentDatabase.QueryMetadataAsync(queryable, configuration.DocumentType, DocumentQuery.All.WithIds(id), cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault()
                ?? throw new DBConcurrencyException($"Document {configuration.DocumentType}/{id} not found");
            newTimestamp = configuration.NextTimestamp != null
                ? configuration.NextTimestamp(current.Timestamp)
                : (RandomSequence.Parse(current.Timestamp) ?? RandomSequence.Zero).Next().Format();
        }

        var row = CreateRow(configuration, entity, newTimestamp);
        bool updated;
        try
        {
            updated = await sqlDocumentDatabase.UpdateAsync(queryable, configuration.DocumentType, row, configuration.GetKey != null, expectedTimestamp, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (databaseProvider.GetExceptionType(ex) == SqlDatabaseExceptionType.UniqueConstraintViolation)
        {
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{id}: key {row.Metadata.Key} is taken", ex);
        }
        if (!updated)
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{id} was changed or deleted (timestamp {expectedTimestamp})");
        return configuration.Load(row.Content, row.Metadata);
    }

    /// <summary>
    /// Deletes the document of the object's id; with a timestamp on the object only while it is
    /// the stored one. False when no document was deleted.
    /// </summary>
    public async Task<bool> DeleteAsync<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, T entity, CancellationToken cancellationToken) where T : class
    {
        var query = DocumentQuery.All.WithIds(GetId(configuration, entity));
        if (configuration.GetTimestamp?.Invoke(entity) is { } timestamp)
            query = query.WithTimestamp(timestamp);
        return await sqlDocumentDatabase.DeleteAsync(queryable, configuration.DocumentType, query, cancellationToken).ConfigureAwait(false) > 0;
    }

    public static string GetId<T>(DocumentConfiguration<T> configuration, T entity) where T : class
    {
        if (configuration.GetId == null)
            return configuration.DocumentType;
        return configuration.GetId(entity) ?? throw new InvalidOperationException($"Document {configuration.DocumentType} has no id");
    }

    private static DocumentRow CreateRow<T>(DocumentConfiguration<T> configuration, T entity, string timestamp) where T : class
    {
        var updatedUtcTime = configuration.GetUpdatedUtcTime?.Invoke(entity) ?? default;
        updatedUtcTime = updatedUtcTime == default
            ? DateTime.UtcNow
            : updatedUtcTime.Kind switch
            {
                DateTimeKind.Local => updatedUtcTime.ToUniversalTime(),
                DateTimeKind.Unspecified => DateTime.SpecifyKind(updatedUtcTime, DateTimeKind.Utc),
                _ => updatedUtcTime
            };
        var metadata = new DocumentMetadata(
            GetId(configuration, entity),
            configuration.GetKey?.Invoke(entity),
            configuration.GetIndex?.Invoke(entity),
            configuration.GetOwner?.Invoke(entity),
            timestamp,
            updatedUtcTime);
        return new DocumentRow(metadata, configuration.Serialize(entity));
    }
}
