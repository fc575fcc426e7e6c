using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.Sqlite.DocumentDb;

public class SqliteDocumentDatabaseConnectionInfoProvider : ISqlDocumentDatabaseConnectionInfoProvider
{
	public SqlConnectionInfo ConnectionInfo { get; }

	public SqliteDocumentDatabaseConnectionInfoProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		// Reads the Core connection info, so documents share that database.
		ConnectionInfo = SqliteDatabaseProvider.GetConnectionInfo(appSettingsSnapshot, DatabaseTypes.Core);
	}
}
