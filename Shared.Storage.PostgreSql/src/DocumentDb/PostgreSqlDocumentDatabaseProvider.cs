/*
 * Builds the PostgreSQL text for reading, counting, writing and deleting rows of the Document
 * table. Every query and delete shares CreateSqlWhere, which always filters by DocumentType. For
 * each list the query sets, that method adds one IN clause. Values are never inlined. The caller
 * must bind @DocumentType, @Timestamp and the numbered parameters under exactly the names produced
 * here.
 */
using System.Linq;
using System.Text;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb;

public class PostgreSqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
{
	public string QuerySql(DocumentQuery query)
	{
		return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content from Document where " + CreateSqlWhere(query);
	}

	public string QueryMetadataSql(DocumentQuery query)
	{
		return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp from Document where " + CreateSqlWhere(query);
	}

	public string QueryTimestampsSql(DocumentQuery query)
	{
		return "select Id, Timestamp from Document where " + CreateSqlWhere(query);
	}

	public string CountSql(DocumentQuery query)
	{
		return "select count(1) from Document where " + CreateSqlWhere(query);
	}

	public string CreateDocumentSql()
	{
		return "insert into Document (Id, Key, IndexValue, Owner, Timestamp, Content, DocumentType, UpdatedUtcTime) values (@Id, @Key, @IndexValue, @Owner, @Timestamp, @Content, @DocumentType, @UpdatedUtcTime)";
	}

	public string UpdateDocumentSql(bool key, bool timestamp)
	{
		// With key=false and timestamp=true the text ends "where Id = @Id and DocumentType =
		// @DocumentType and Timestamp = @Timestamp ". In that case the row changes only if its
		// stored timestamp matches, and @NewTimestamp becomes the new value.
		return "update Document set " + (key ? "Key = @Key, " : "") + "IndexValue = @IndexValue, Owner = @Owner, Timestamp = @NewTimestamp, Content = @Content, UpdatedUtcTime = @UpdatedUtcTime where Id = @Id and DocumentType = @DocumentType " + (timestamp ? "and Timestamp = @Timestamp" : "") + " ";
	}

	public string UpdateTimestampSql(bool timestamp)
	{
		return "update Document set Timestamp = @NewTimestamp, UpdatedUtcTime = @UpdatedUtcTime where Id = @Id and DocumentType = @DocumentType " + (timestamp ? "and Timestamp = @Timestamp" : "") + " ";
	}

	public string DeleteDocumentSql(DocumentQuery query)
	{
		return "delete from Document where " + CreateSqlWhere(query);
	}

	private string CreateSqlWhere(DocumentQuery query)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("DocumentType = @DocumentType");
		if (query.Ids != null)
		{
			stringBuilder.Append(" and Id in (" + string.Join(",", query.Ids.Select((string k, int i) => $"@Id{i + 1}")) + ")");
		}
		if (query.Keys != null)
		{
			stringBuilder.Append(" and Key in (" + string.Join(",", query.Keys.Select((string k, int i) => $"@Key{i + 1}")) + ")");
		}
		if (query.Indexes != null)
		{
			stringBuilder.Append(" and IndexValue in (" + string.Join(",", query.Indexes.Select((string k, int i) => $"@IndexValue{i + 1}")) + ")");
		}
		if (query.Owners != null)
		{
			stringBuilder.Append(" and Owner in (" + string.Join(",", query.Owners.Select((string k, int i) => $"@Owner{i + 1}")) + ")");
		}
		// Only the presence of a timestamp is tested here; its value must be bound as @Timestamp.
		if (query.Timestamp != null)
		{
			stringBuilder.Append(" and Timestamp = @Timestamp");
		}
		return stringBuilder.ToString();
	}
}
