/*
 * Produces the PostgreSQL statements and table descriptions for timeline storage. These cover a
 * shared ChangeLog table with one row per change log key, and for each key a change table, a
 * content table and an entity source map table named by SqlChangeLogTableNameGenerator. Change
 * rows link a LastSequence to a ContentId, and content rows hold the bytes. Create scripts come
 * from ChangeLogDbScripts with the per-key table name put in.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Databases.Sql.Timelines;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Shared.Storage.PostgreSql.Timelines
{
    public class PostgreSqlTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
    {
        /// <summary>
        /// Column list handed out by EntitySourceMapTable, tying an entity type and source id to an
        /// EntityId and its current change sequence.
        /// </summary>
        private static readonly DbColumn[] EntitySourceMapTableColumns =
        {
            DbColumn.Create<int>("EntityTypeId"),
            DbColumn.Create<string>("EntitySourceId"),
            DbColumn.Create<int>("EntityId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
        };

        private static readonly DbColumn[] ContentTableColumns =
        {
            DbColumn.Create<int>("ContentId"),
            DbColumn.Create<byte[]>("Content")
        };

        public SqlConnectionInfo ConnectionInfo { get; }

        /// <summary>
        /// Reads the Core connection once and fails at construction when its string is null, so a
        /// missing setting shows up when the provider is first resolved. An empty string passes
        /// this check.
        /// </summary>
        public PostgreSqlTimelineDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
            if (connectionInfo.ConnectionString == null)
                throw new InvalidOperationException("Sql Server connection string missing at timeline.database.connectionString");

            ConnectionInfo = connectionInfo;
        }

        /// <summary>
        /// Lists change log tables by prefix, ignoring case on both sides and skipping views. An
        /// underscore in LIKE matches any one character, so it is escaped with a backslash,
        /// PostgreSQL's default LIKE escape. A prefix like ab_ becomes ab\_% and no longer matches
        /// abx.
        /// </summary>
        public string GetChangeLogTablesSql()
        {
            //language = sql
            var sql = $@"select table_name from information_schema.tables " +
                      $@"where lower(table_name) like '{SqlChangeLogTableNameGenerator.TableNamePrefix.Replace("_", "\\_").ToLowerInvariant()}%' " +
                      $@"and table_type <> 'view'";
            return sql;
        }

        /// <summary>
        /// Both bounds are inclusive: From 10 and To 20 return every stored LastSequence from 10 to
        /// 20 with its ContentId.
        /// </summary>
        public string GetChangeRows(string changeLogKey)
        {
            //language = sql
            var sql =
                "select " +
                "LastSequence, " +
                "ContentId " +
                $"from {GetChangeLogChangeTableName(changeLogKey)} " +
                "where LastSequence between " +
                "@FromLastSequence and @ToLastSequence";
            return sql;
        }

        public string GetContentSql(string changeLogKey)
        {
            //language = sql
            var sql =
                "select Content " +
                $"from {GetChangeLogContentTableName(changeLogKey)} where ContentId = @ContentId";
            return sql;
        }

        /// <summary>
        /// limit 1 returns at most one row, so the caller learns only whether the table is empty.
        /// </summary>
        public string ChangeRowsExistSql(string changeLogKey)
        {
            //language = sql
            var sql = $"select 1 from {GetChangeLogChangeTableName(changeLogKey)} limit 1";
            return sql;
        }

        public string ContentRowsExistSql(string changeLogKey)
        {
            //language = sql
            var sql = $"select 1 from {GetChangeLogContentTableName(changeLogKey)} limit 1";
            return sql;

        }

        /// <summary>
        /// The ChangeLog table is not per key; each row holds one ChangeLogKey with its State and
        /// Timestamp.
        /// </summary>
        public string CreateChangeLogSql()
        {
            var sql =
                "insert into ChangeLog" +
                "(ChangeLogKey, State, Timestamp) " +
                "values (@ChangeLogKey, @State, @Timestamp)";

            return sql;
        }

        public string UpdateChangeLogSql()
        {
            var sql =
                "update ChangeLog " +
                "set State = @State, Timestamp = @Timestamp " +
                "where ChangeLogkey = @ChangeLogKey" +
                " and Timestamp = @CurrentTimestamp";
            //language = sql
            return sql;
        }

        public string CreateChangeSql(string changeLogKey)
        {
            var sql =
                $"insert into {GetChangeLogChangeTableName(changeLogKey)} (LastSequence, ContentId) " +
                "values(@LastSequence, @ContentId)";

            return sql;
        }

        /// <summary>
        /// Content rows get a table description with ContentTableColumns instead of an insert
        /// statement.
        /// </summary>
        public DbTable ContentTable(string changeLogKey)
        {
            return DbTable.Create(GetChangeLogContentTableName(changeLogKey), ContentTableColumns);
        }

        /// <summary>
        /// string.Replace fills every {TableName} placeholder in the script with this key's change
        /// table name.
        /// </summary>
        public string CreateChangeLogChangeTableSql(string changeLogKey)
        {
            return ChangeLogDbScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
        }

        public string CreateChangeLogContentTableSql(string changeLogKey)
        {
            return ChangeLogDbScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
        }

        public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
        {
            //language = sql
            var sql = ChangeLogDbScripts.CreateEntitySourceMapTable
                .Replace("{TableName}", GetEntitySourceMapTableName(publicChangeLogKey));
            return sql;
        }

        public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters)
        {
            //language = sql
            var sql = $"delete from {GetChangeLogChangeTableName(changeLogKey)} " +
                      $"where LastSequence in ({string.Join(",", lastSequenceParameters.Select(p => $"@{p}"))})";
            return sql;
        }

        /// <summary>
        /// Removes every row but keeps the table; DeleteTableSql drops the table itself.
        /// </summary>
        public string DeleteAllChangesSql(string changeLogKey)
        {
            //language = sql
            var sql = $"delete from {GetChangeLogChangeTableName(changeLogKey)}";
            return sql;
        }

        public string DeleteAllContentSql(string changeLogKey)
        {
            //language = sql
            var sql = $"delete from {GetChangeLogContentTableName(changeLogKey)}";
            return sql;
        }

        public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters)
        {
            //language = sql
            var sql = $"delete from {GetChangeLogContentTableName(changeLogKey)} " +
                      $"where ContentId in ({string.Join(",", contentIdParameters.Select(p => $"@{p}"))})";
            return sql;
        }

        /// <summary>
        /// if exists turns dropping a missing table into a no-op instead of an error.
        /// </summary>
        public string DeleteTableSql(string tableName)
        {
            var sql = $"drop table if exists {tableName}";
            return sql;
        }

        /// <summary>
        /// select * inserts by column position, so both tables need the same column order and
        /// compatible types.
        /// </summary>
        public string CopyTableDataSql(string srcTableName, string dstTableName)
        {
            var sql = $"insert into {dstTableName} select * from {srcTableName}";
            return sql;
        }

        /// <summary>
        /// All per-key names go through SqlChangeLogTableNameGenerator, the same class whose
        /// TableNamePrefix GetChangeLogTablesSql searches for.
        /// </summary>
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

        /// <summary>
        /// Maps source ids to current change sequences within one entity type. Source ids absent
        /// from the map return no row.
        /// </summary>
        public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey,
            IEnumerable<string> entitySourceIdParameters)
        {
            //language = sql
            var sql = (
                    "select EntitySourceId, CurrentChangeSequence " +
                    $"from {GetEntitySourceMapTableName(publicChangeLogKey)} " +
                    "where EntityTypeId = @EntityTypeId " +
                    $"and EntitySourceId in ({string.Join(",", entitySourceIdParameters.Select(p => $"@{p}"))})")
                ;
            return sql;
        }

        public string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey,
            IEnumerable<string> entityIdParameters)
        {
            //language=sql
            var sql = (
                    "select EntityId, EntitySourceId " +
                    $"from {GetEntitySourceMapTableName(publicChangeLogKey)} " +
                    "where EntityTypeId = @EntityTypeId " +
                    $"and EntityId in ({string.Join(",", entityIdParameters.Select(p => $"@{p}"))})")
                ;
            return sql;
        }

        public DbTable EntitySourceMapTable(string publicChangeLogKey)
        {
            return DbTable.Create(GetEntitySourceMapTableName(publicChangeLogKey), EntitySourceMapTableColumns);
        }

        /// <summary>
        /// Only moves the change sequence of an existing entry. A missing entry affects zero rows
        /// and is not created here.
        /// </summary>
        public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey)
        {
            //language=sql
            var sql = ($"update {GetEntitySourceMapTableName(publicChangeLogKey)} " +
                       "set CurrentChangeSequence = @CurrentChangeSequence " +
                       "where EntityTypeId = @EntityTypeId " +
                       "and EntitySourceId = @EntitySourceId")
                ;

            return sql;
        }
    }
}
