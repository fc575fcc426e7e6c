/*
 * Generates the SQL Server statements for change logs: a shared ChangeLog table of keys, states
 * and timestamps, plus per-key change, content and entity source map tables named by
 * SqlChangeLogTableNameGenerator. Each change row links a LastSequence to a ContentId, and each
 * content row holds the bytes for that id. Reading a range therefore means fetching change rows
 * first and then content by id. Create scripts come from ChangeLogDbScripts with {TableName}
 * filled in, and the Core connection info is exposed for container registration.
 */
namespace Shared.Storage.MsSql.Timelines;

using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines;

public class MsSqlTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
{
	/// <summary>
	/// Holds the column names and CLR types shared by every EntitySourceMapTable result; the names
	/// match those used in the map statements below.
	/// </summary>
	private static readonly DbColumn[] EntitySourceMapTableColumns =
	{
		DbColumn.Create<int>("EntityTypeId"),
		DbColumn.Create<string>("EntitySourceId"),
		DbColumn.Create<int>("EntityId"),
		DbColumn.Create<int>("CurrentChangeSequence")
	};

	/// <summary>
	/// Defines the columns for ContentTable: an int ContentId and the byte[] Content that
	/// GetContentSql reads back.
	/// </summary>
	private static readonly DbColumn[] ContentTableColumns =
	{
		DbColumn.Create<int>("ContentId"),
		DbColumn.Create<byte[]>("Content")
	};

	/// <summary>
	/// Throws InvalidOperationException when the Core connection string is null, so resolving this
	/// provider fails before any statement is built.
	/// </summary>
	public MsSqlTimelineDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
		if (connectionInfo.ConnectionString == null)
		{
			throw new InvalidOperationException("Sql Server connection string missing at timeline.database.connectionString");
		}

		this.ConnectionInfo = connectionInfo;
	}

	public Oblatix.CyveTor.Shared.DocumentDb.Sql.SqlConnectionInfo ConnectionInfo { get; }

	public string GetChangeLogTablesSql()
	{
		// Uses the same prefix match as the index tables: underscores become [_] so LIKE treats
		// them literally, and views are excluded.
		return "select table_name from INFORMATION_SCHEMA.TABLES " + $"where table_name like '{SqlChangeLogTableNameGenerator.TableNamePrefix.Replace("_", "[_]")}%' " + "and table_type <> 'view'";
	}

	public string GetChangeRows(string changeLogKey)
	{
		// Treats both bounds as inclusive: @FromLastSequence 10 and @ToLastSequence 20 return any
		// rows from 10 through 20. Only ids come back; content is then read per ContentId with
		// GetContentSql.
		return "select LastSequence, ContentId from " + this.GetChangeLogChangeTableName(changeLogKey) + " where LastSequence between @FromLastSequence and @ToLastSequence";
	}

	public string GetContentSql(string changeLogKey)
	{
		return "select Content from " + this.GetChangeLogContentTableName(changeLogKey) + " where ContentId = @ContentId";
	}

	public string ChangeRowsExistSql(string changeLogKey)
	{
		// Acts as an existence probe that returns one row holding 1 if the change table has any
		// row, and no rows otherwise.
		return "select top 1 1 from " + this.GetChangeLogChangeTableName(changeLogKey);
	}

	public string ContentRowsExistSql(string changeLogKey)
	{
		return "select top 1 1 from " + this.GetChangeLogContentTableName(changeLogKey);
	}

	public string CreateChangeLogSql()
	{
		return "insert into ChangeLog(ChangeLogKey, State, Timestamp) values (@ChangeLogKey, @State, @Timestamp)";
	}

	public string UpdateChangeLogSql()
	{
		// Applies optimistic concurrency: the row changes only if its Timestamp still equals
		// @CurrentTimestamp, and @Timestamp becomes the new value. Zero affected rows means the
		// key is missing or its timestamp has already moved on.
		return "update ChangeLog set State = @State, Timestamp = @Timestamp " + "where ChangeLogkey = @ChangeLogKey and Timestamp = @CurrentTimestamp";
	}

	public string CreateChangeSql(string changeLogKey)
	{
		return "insert into " + this.GetChangeLogChangeTableName(changeLogKey) + " (LastSequence, ContentId) values(@LastSequence, @ContentId)";
	}

	public DbTable ContentTable(string changeLogKey)
	{
		return DbTable.Create(this.GetChangeLogContentTableName(changeLogKey), ContentTableColumns);
	}

	public string CreateChangeLogChangeTableSql(string changeLogKey)
	{
		// Replaces every {TableName} occurrence in the script with the change table name for this
		// key.
		return Shared.Storage.MsSql.Timelines.ChangeLogs.ChangeLogDbScripts.CreateChangeLogChangeTable.Replace("{TableName}", this.GetChangeLogChangeTableName(changeLogKey));
	}

	public string CreateChangeLogContentTableSql(string changeLogKey)
	{
		return Shared.Storage.MsSql.Timelines.ChangeLogs.ChangeLogDbScripts.CreateChangeLogContentTable.Replace("{TableName}", this.GetChangeLogContentTableName(changeLogKey));
	}

	public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
	{
		return Shared.Storage.MsSql.Timelines.ChangeLogs.ChangeLogDbScripts.CreateEntitySourceMapTable.Replace("{TableName}", this.GetEntitySourceMapTableName(publicChangeLogKey));
	}

	public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters)
	{
		// Prefixes each name with @, so names p0 and p1 give 'in (@p0,@p1)'.
		return $"delete from {this.GetChangeLogChangeTableName(changeLogKey)} " + $"where LastSequence in ({string.Join(",", lastSequenceParameters.Select(p => "@" + p))})";
	}

	public string DeleteAllChangesSql(string changeLogKey)
	{
		// Empties the change table but keeps it in place; DeleteTableSql is the statement that
		// drops a table.
		return "delete from " + this.GetChangeLogChangeTableName(changeLogKey);
	}

	public string DeleteAllContentSql(string changeLogKey)
	{
		return "delete from " + this.GetChangeLogContentTableName(changeLogKey);
	}

	public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters)
	{
		return $"delete from {this.GetChangeLogContentTableName(changeLogKey)} " + $"where ContentId in ({string.Join(",", contentIdParameters.Select(p => "@" + p))})";
	}

	public string DeleteChangeLogSql()
	{
		// Applies the same timestamp guard as UpdateChangeLogSql, so a caller holding an outdated
		// timestamp deletes nothing.
		return "delete from ChangeLog where ChangeLogKey = @ChangeLogKey and Timestamp = @CurrentTimestamp";
	}

	public string DeleteTableSql(string tableName)
	{
		// Drops the table only if object_id finds a user table ('U') with that name, so repeating
		// it after the drop has no effect.
		return $"if object_id('{tableName}', 'U') is not null drop table {tableName}";
	}

	public string CopyTableDataSql(string srcTableName, string dstTableName)
	{
		// Pairs columns by position through select *, so the destination needs the same column
		// count and order as the source, with compatible types.
		return "insert into " + dstTableName + " select * from " + srcTableName;
	}

	public string GetChangeLogChangeTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogKey);
	}

	public string GetChangeLogContentTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetChangeLogContentTableName(changeLogKey);
	}

	public string GetEntitySourceMapTableName(string changeLogKey)
	{
		return SqlChangeLogTableNameGenerator.GetEntitySourceMapTableName(changeLogKey);
	}

	public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters)
	{
		// Maps source ids to their current change sequence within one @EntityTypeId, with an @
		// prefix added to each name.
		return "select EntitySourceId, CurrentChangeSequence from " + this.GetEntitySourceMapTableName(publicChangeLogKey) + " where EntityTypeId = @EntityTypeId and EntitySourceId in (" + string.Join(",", entitySourceIdParameters.Select(p => "@" + p)) + ")";
	}

	public string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters)
	{
		// Performs the reverse lookup, from entity ids to source ids, within one @EntityTypeId.
		return "select EntityId, EntitySourceId from " + this.GetEntitySourceMapTableName(publicChangeLogKey) + " where EntityTypeId = @EntityTypeId and EntityId in (" + string.Join(",", entityIdParameters.Select(p => "@" + p)) + ")";
	}

	public string CreateEntitySourceMapEntrySql(string publicChangeLogKey)
	{
		return "insert into " + this.GetEntitySourceMapTableName(publicChangeLogKey) + "(EntityTypeId, EntitySourceId, EntityId, CurrentChangeSequence)" + " values (@EntityTypeId, @EntitySourceId, @EntityId, @CurrentChangeSequence)";
	}

	public DbTable EntitySourceMapTable(string publicChangeLogKey)
	{
		return DbTable.Create(this.GetEntitySourceMapTableName(publicChangeLogKey), EntitySourceMapTableColumns);
	}

	public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey)
	{
		// Finds the entry by type and source id and moves only CurrentChangeSequence, so EntityId
		// keeps the value inserted by CreateEntitySourceMapEntrySql.
		return "update " + this.GetEntitySourceMapTableName(publicChangeLogKey) + " set CurrentChangeSequence = @CurrentChangeSequence" + " where EntityTypeId = @EntityTypeId and EntitySourceId = @EntitySourceId";
	}
}
