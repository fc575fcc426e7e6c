/*
 * Adapts one SQL Server database, described by a connection info, to the updater-provider
 * contract. It opens connections and serializable transactions on a non-pooled database handle,
 * and waits on each async database call synchronously. It reports the database as present once
 * snapshot isolation has been checked and, if needed, switched on. Version checks and upgrader
 * selection go to SqlUpgradeHelper, and CommitUpdate only accepts the MsSqlDatabaseTransaction
 * type.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseVersioning;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.Data.SqlClient;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
    public class MsSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private readonly MsSqlDatabaseProvider _databaseProvider;
        private readonly SqlConnectionInfo _connectionInfo;
        private readonly MsSqlDatabase _database;

        public MsSqlDatabaseUpdateProvider(string databaseType, MsSqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
        {
            DatabaseType = databaseType;
            _databaseProvider = databaseProvider;
            _connectionInfo = connectionInfo;
            // The handle is fetched once and reused by every connection and transaction this
            // provider opens. CloseConnectionPoolAsync goes through the provider, not this handle.
            _database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
            DatabaseName = CreateDatabaseName(connectionInfo);
        }

        public string DatabaseType { get; }

        public string ConnectionInfoKey
        {
            get { return _database.ConnectionInfoKey; }
        }

        public string DatabaseName { get; }

        public IDatabaseConnection OpenConnection()
        {
            // Result blocks the calling thread until the connection is open, and a failure arrives
            // wrapped in an AggregateException.
            return _database.OpenConnectionAsync(CancellationToken.None).Result;
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
        }

        public IDatabaseQueryable StartUpdate()
        {
            // Serializable isolation holds range locks on what the update reads until commit. Like
            // OpenConnection, this blocks on the async call.
            return _database.StartTransactionAsync(IsolationLevel.Serializable, CancellationToken.None).Result;
        }

        /// <summary>
        /// The cast means only an MsSqlDatabaseTransaction is accepted, and any other
        /// IDatabaseQueryable throws InvalidCastException.
        /// </summary>
        public void CommitUpdate(IDatabaseQueryable queryable)
        {
            ((MsSqlDatabaseTransaction)queryable).Commit();
        }

        /// <summary>
        /// Opening a connection and checking snapshot isolation serve as the existence test. The
        /// method returns true when both succeed, and any failure propagates as an exception.
        /// </summary>
        public bool DatabaseExists()
        {
            using (IDatabaseConnection connection = OpenConnection())
            {
                // The name comes from the connection string's Initial Catalog, not from
                // DatabaseName, which also carries the server.
                EnsureSnapshotIsolationAllowed(connection, new SqlConnectionStringBuilder(_connectionInfo.ConnectionString).InitialCatalog);
            }

            return true;
        }

        /// <summary>
        /// Returns null, and no check runs against the database.
        /// </summary>
        public string CheckDatabaseForErrors()
        {
            return null;
        }

        public void CreateDatabase()
        {
            if (!DatabaseExists())
            {
                throw new InvalidOperationException("Database needs to be created manually.");
            }
        }

        /// <summary>
        /// No copy is made: the provider returns itself, so the backup is the live database, and
        /// SwitchDatabaseWithTemporaryBackup below does nothing with it.
        /// </summary>
        public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
        {
            return this;
        }

        public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
        {
            //Switch not supported
        }

        public DatabaseVersionCheckResult CheckDatabaseVersion(
            DatabaseVersionRow latestVersionRow,
            DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
        }

        public ISqlDatabaseVersionUpdater[] GetUpgraders(
            DatabaseVersionRow latestVersionRow,
            DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
        }

        private void EnsureSnapshotIsolationAllowed(IDatabaseConnection connection, string databaseName)
        {
            // sys.databases reports snapshot_isolation_state 0 when snapshot isolation is off. The
            // ALTER runs only then, so repeated calls leave an enabled database untouched.
            if (connection.ExecuteScalarAsync("select snapshot_isolation_state FROM sys.databases WHERE name = @DatabaseName", new[] { DbQueryParameter.Create("DatabaseName", databaseName) }, CancellationToken.None).Result.AsInt32() == 0)
            {
                // A database name cannot be a parameter in ALTER DATABASE, so it is bracket-quoted
                // with every ] doubled; a catalog named a]b becomes [a]]b].
                connection.ExecuteNonQueryAsync($"alter database [{databaseName.Replace("]", "]]")}] set allow_snapshot_isolation on", CancellationToken.None).Wait();
                ApplicationLog.WriteInfo("Snapshot isolation enabled.");
            }
        }

        /// <summary>
        /// Builds a display label of server and catalog: Data Source=sqlhost;Initial Catalog=Core
        /// gives "sqlhost, Core". A string SqlConnectionStringBuilder cannot parse yields the
        /// placeholder instead of failing the constructor.
        /// </summary>
        private string CreateDatabaseName(SqlConnectionInfo connectionInfo)
        {
            try
            {
                var connectionStringBuilder = new SqlConnectionStringBuilder(connectionInfo.ConnectionString);
                return connectionStringBuilder.DataSource + ", " + connectionStringBuilder.InitialCatalog;
            }
            catch
            {
                return "(invalid connection string)";
            }
        }
    }
}
