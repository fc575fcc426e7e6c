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
/// missing; it cannot back up a database.
/// </summary>
public class SqliteDatabaseUpdateProvider : IDatabaseUpdaterProvider
{
	private readonly SqliteDatabaseProvider _databaseProvider;

	private readonly SqliteDatabase _database;

	public string DatabaseType { get; }

	public string ConnectionInfoKey => _database.ConnectionInfoKey;

	public string DatabaseName { get; }

	public SqliteDatabaseUpdateProvider(string databaseType, SqliteDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
	{
		DatabaseType = databaseType;
		_databaseProvider = databaseProvider;
		// Uses a connection outside the pool, so schema upgrades don't share pooled connections.
		_database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
		DatabaseName = CreateDatabaseName(connectionInfo.ConnectionString);
		var dataSource = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString).DataSource;
		FileName = dataSource is "" or ":memory:" ? null : Path.GetFullPath(dataSource);
		// Opening a connection creates the file, but not its folder: the version check opens one
		// before the database is created.
		if (FileName != null)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FileName));
		}
	}

	/// <summary>
	/// The database file; null for an in-memory database.
	/// </summary>
	private string FileName { get; }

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
		((SqliteDatabaseTransaction)queryable).Commit();
	}

	public bool DatabaseExists()
	{
		return FileName == null || File.Exists(FileName);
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

	/// <summary>
	/// No backup is made; the provider returns itself, so switching to the "backup" does nothing.
	/// </summary>
	public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
	{
		return this;
	}

	public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
	{
	}

	public DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
	}

	public ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
	{
		return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
	}

	/// <summary>
	/// Used only for display, as the database file; an unparsable string gives a placeholder instead
	/// of an exception.
	/// </summary>
	private string CreateDatabaseName(string connectionString)
	{
		try
		{
			return new SqliteConnectionStringBuilder(connectionString).DataSource;
		}
		catch
		{
			return "(invalid connection string)";
		}
	}
}
