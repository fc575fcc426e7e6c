using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DatabaseVersioning;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using System.IO;
using Microsoft.Data.Sqlite;
using Shared.Storage.Sqlite.DocumentDb;

namespace Shared.Storage.Sqlite.DatabaseInitialization;

/// <summary>
/// Update provider for a SQLite database file, which it creates (with its folder) when it is
/// missing.
/// </summary>
public class SqliteDatabaseUpdateProvider : IDatabaseUpdaterProvider
{
	private readonly SqliteDatabaseProvider _databaseProvider;

	private readonly SqliteDatabase _database;

	public string ConnectionInfoKey => _database.ConnectionInfoKey;

	public string DatabaseName { get; }

	public SqliteDatabaseUpdateProvider(SqliteDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
	{
		_databaseProvider = databaseProvider;
		// Uses a connection outside the pool, so schema upgrades don't share pooled connections.
		_database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
		// The database file, or "" or ":memory:" for an in-memory database.
		DatabaseName = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString).DataSource;
		// Opening a connection creates the file, but not its folder: the version check opens one
		// before the database is created.
		if (DatabaseName is not ("" or ":memory:"))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabaseName)));
		}
	}

	public IDatabaseConnection OpenConnection()
	{
		// Blocks on the async open, because the interface is synchronous.
		return _database.OpenConnectionAsync(CancellationToken.None).Result;
	}

	public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
	{
		return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
	}

	public IDatabaseQueryable StartUpdate()
	{
		return _database.StartTransactionAsync(CancellationToken.None).Result;
	}

	public void CommitUpdate(IDatabaseQueryable queryable)
	{
		((DatabaseTransaction)queryable).Commit();
	}

	public string CheckDatabaseForErrors()
	{
		return null;
	}

	/// <summary>
	/// Opening a connection creates the file. The journal is switched to write-ahead logging (kept
	/// in the file), so readers don't wait for a writer.
	/// </summary>
	public void CreateDatabase()
	{
		using IDatabaseConnection connection = OpenConnection();
		connection.ExecuteScalarAsync("pragma journal_mode = wal", null, CancellationToken.None).Wait();
	}

	public DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
	}

	public ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
	}
}
