/*
 * Builds the SQL text for the Document table: queries for full rows, for metadata without Content,
 * for timestamps and for counts, plus insert, update, timestamp and delete statements. Every
 * filtering statement shares one WHERE clause from CreateSqlWhere. That clause always restricts to
 * @DocumentType and adds a numbered IN list for each id, key, index or owner list supplied, so
 * callers must bind parameters with matching names. Key is bracketed because KEY is a reserved
 * word in T-SQL.
 */
using System.Linq;
using System.Text;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.MsSql.DocumentDb
{
    public class MsSqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
    {
        public string QuerySql(DocumentQuery query)
        {
            return $"select Id, [Key], IndexValue, Owner, UpdatedUtcTime, Timestamp, Content from Document where {CreateSqlWhere(query)}";
        }

        public string QueryMetadataSql(DocumentQuery query)
        {
            return $"select Id, [Key], IndexValue, Owner, UpdatedUtcTime, Timestamp from Document where {CreateSqlWhere(query)}";
        }

        public string QueryTimestampsSql(DocumentQuery query)
        {
            return $"select Id, Timestamp from Document where {CreateSqlWhere(query)}";
        }

        public string CountSql(DocumentQuery query)
        {
            return $"select count(1) from Document where {CreateSqlWhere(query)}";
        }

        public string CreateDocumentSql()
        {
            return "insert into Document (Id, [Key], IndexValue, Owner, Timestamp, Content, DocumentType,UpdatedUtcTime) values (@Id, @Key, @IndexValue, @Owner, @Timestamp, @Content, @DocumentType, @UpdatedUtcTime)";
        }

        public string UpdateDocumentSql(bool key, bool timestamp)
        {
            // key adds the [Key] assignment, and timestamp adds a concurrency check. With key
            // false and timestamp true, the row changes only when its stored Timestamp equals
            // @Timestamp, and it then receives @NewTimestamp.
            return $"update Document set {(key ? "[Key] = @Key, " : "")}IndexValue = @IndexValue, Owner = @Owner, Timestamp = @NewTimestamp, Content = @Content, UpdatedUtcTime = @UpdatedUtcTime where Id = @Id and DocumentType = @DocumentType {(timestamp ? "and Timestamp = @Timestamp" : "")}";
        }

        public string UpdateTimestampSql(bool timestamp)
        {
            return $"update Document set Timestamp = @NewTimestamp, UpdatedUtcTime = @UpdatedUtcTime where Id = @Id and DocumentType = @DocumentType {(timestamp ? "and Timestamp = @Timestamp" : "") + " "}";
        }

        public string DeleteDocumentSql(DocumentQuery query)
        {
            // Uses the same filter as the queries, so a query with only DocumentType set deletes
            // every document of that type.
            return $"delete from Document where {CreateSqlWhere(query)}";
        }

        private string CreateSqlWhere(DocumentQuery query)
        {
            var b = new StringBuilder();
            b.Append("DocumentType = @DocumentType");
            // A null list adds no condition for its column, and each non-null list adds an IN
            // condition with placeholders numbered by position.
            if (query.Ids != null)
            {
                // Numbering starts at 1: three ids give Id in (@Id1,@Id2,@Id3), and the caller
                // binds @Id1 to @Id3 in list order.
                b.Append($" and Id in ({string.Join(",", query.Ids.Select((k, i) => $"@Id{i + 1}"))})");
            }
            if (query.Keys != null)
            {
                b.Append($" and [Key] in ({string.Join(",", query.Keys.Select((k, i) => $"@Key{i + 1}"))})");
            }
            if (query.Indexes != null)
            {
                b.Append($" and IndexValue in ({string.Join(",", query.Indexes.Select((k, i) => $"@IndexValue{i + 1}"))})");
            }
            if (query.Owners != null)
            {
                b.Append($" and Owner in ({string.Join(",", query.Owners.Select((k, i) => $"@Owner{i + 1}"))})");
            }
            if (query.Timestamp != null)
            {
                b.Append(" and Timestamp = @Timestamp");
            }
            return b.ToString();
        }
    }
}
