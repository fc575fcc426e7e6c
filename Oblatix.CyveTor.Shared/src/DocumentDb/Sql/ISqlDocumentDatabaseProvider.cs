namespace Oblatix.CyveTor.Shared.DocumentDb.Sql;

/// <summary>
/// The SQL of one server kind for the Document table. Parameters: @DocumentType; @Id1.., @Key1..,
/// @IndexValue1.., @Owner1.. and @Timestamp for the query filters; @Id, @Key, @IndexValue, @Owner,
/// @Timestamp, @NewTimestamp, @Content and @UpdatedUtcTime for writes. Query columns: Id, Key,
/// IndexValue, Owner, UpdatedUtcTime, Timestamp and then Content.
/// </summary>
public interface ISqlDocumentDatabaseProvider
{
    string QuerySql(DocumentQuery query);

    string QueryMetadataSql(DocumentQuery query);

    string CountSql(DocumentQuery query);

    string CreateDocumentSql();

    /// <summary>
    /// key: the key is written too; timestamp: only where the stored timestamp is @Timestamp.
    /// </summary>
    string UpdateDocumentSql(bool key, bool timestamp);

    string DeleteDocumentSql(DocumentQuery query);
}
