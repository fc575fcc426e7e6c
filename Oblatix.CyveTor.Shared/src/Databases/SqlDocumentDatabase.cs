using System.Data.Common;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Sequences;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A stored document: its metadata and its content.
/// </summary>
public sealed record DocumentRow(DocumentMetadata Metadata, string Content);

/// <summary>
/// Reads and writes rows of the Document table through the SQL of one server kind, on a
/// connection or transaction the caller gives.
/// </summary>
public class SqlDocumentDatabase
{
    private readonly ISqlDocumentDatabaseProvider _provider;
    private readonly ISqlSequence _sequence;

    public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
    {
        _provider = provider;
        _sequence = sequence;
    }

    public async Task<DocumentRow[]> QueryAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
    {
        if (query.MatchesNothing)
            return [];
        return await queryable.QueryAsync(
            _provider.QuerySql(query),
            CreateQueryParameters(documentType, query),
            r => new DocumentRow(ReadMetadata(r), r.GetString(6)),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<DocumentMetadata[]> QueryMetadataAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
    {
        if (query.MatchesNothing)
            return [];
        return await queryable.QueryAsync(
            _provider.QueryMetadataSql(query),
            CreateQueryParameters(documentType, query),
            ReadMetadata,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CountAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
    {
        if (query.MatchesNothing)
            return 0;
        return (await queryable.ExecuteScalarAsync(_provider.CountSql(query), CreateQueryParameters(documentType, query), cancellationToken)
            .ConfigureAwait(false)).AsInt32();
    }

    public async Task CreateAsync(IDatabaseQueryable queryable, string documentType, DocumentRow row, CancellationToken cancellationToken)
    {
        var metadata = row.Metadata;
        await queryable.ExecuteNonQueryAsync(
            _provider.CreateDocumentSql(),
            [
                DbQueryParameter.Create("Id", metadata.Id),
                DbQueryParameter.Create("Key", metadata.Key),
                DbQueryParameter.Create("IndexValue", metadata.Index),
                DbQueryParameter.Create("Owner", metadata.Owner),
                DbQueryParameter.Create("Timestamp", metadata.Timestamp),
                DbQueryParameter.Create("Content", row.Content),
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime),
            ],
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the row, with its metadata timestamp as the new one. With an expected timestamp only
    /// a document that still has it is changed. False when nothing was changed.
    /// </summary>
    public async Task<bool> UpdateAsync(IDatabaseQueryable queryable, string documentType, DocumentRow row, bool updateKey, string? expectedTimestamp, CancellationToken cancellationToken)
    {
        var metadata = row.Metadata;
        var parameters = new List<DbQueryParameter>
        {
            DbQueryParameter.Create("IndexValue", metadata.Index),
            DbQueryParameter.Create("Owner", metadata.Owner),
            DbQueryParameter.Create("NewTimestamp", metadata.Timestamp),
            DbQueryParameter.Create("Content", row.Content),
            DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime),
            DbQueryParameter.Create("Id", metadata.Id),
            DbQueryParameter.Create("DocumentType", documentType),
        };
        if (updateKey)
            parameters.Add(DbQueryParameter.Create("Key", metadata.Key));
        if (expectedTimestamp != null)
            parameters.Add(DbQueryParameter.Create("Timestamp", expectedTimestamp));
        var count = await queryable.ExecuteNonQueryAsync(
            _provider.UpdateDocumentSql(updateKey, expectedTimestamp != null), parameters, cancellationToken).ConfigureAwait(false);
        return count > 0;
    }

    public async Task<int> DeleteAsync(IDatabaseQueryable queryable, string documentType, DocumentQuery query, CancellationToken cancellationToken)
    {
        if (query.MatchesNothing)
            return 0;
        return await queryable.ExecuteNonQueryAsync(_provider.DeleteDocumentSql(query), CreateQueryParameters(documentType, query), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The next id of a document type, from the sequence "Document.{documentType}", committed at
    /// once so that concurrent creates never wait on each other.
    /// </summary>
    public Task<int> GetNextIdAsync(IDatabaseQueryable queryable, string documentType, CancellationToken cancellationToken)
    {
        return _sequence.GetNextValueAsync(queryable, "Document." + documentType, 1, true, cancellationToken);
    }

    private static DocumentMetadata ReadMetadata(DbDataReader reader)
    {
        string? ReadString(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        return new DocumentMetadata(
            reader.GetString(0),
            ReadString(1),
            ReadString(2),
            ReadString(3),
            reader.GetString(5),
            DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc));
    }

    private static List<DbQueryParameter> CreateQueryParameters(string documentType, DocumentQuery query)
    {
        var parameters = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", documentType) };
        void AddAll(string name, string[]? values)
        {
            if (values == null)
                return;
            for (var i = 0; i < values.Length; i++)
                parameters.Add(DbQueryParameter.Create(name + (i + 1), values[i]));
        }
        AddAll("Id", query.Ids);
        AddAll("Key", query.Keys);
        AddAll("IndexValue", query.Indexes);
        AddAll("Owner", query.Owners);
        if (query.Timestamp != null)
            parameters.Add(DbQueryParameter.Create("Timestamp", query.Timestamp));
        return parameters;
    }
}
