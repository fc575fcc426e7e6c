/*
 * Reads the Core connection info from the global app settings snapshot when the object is built.
 * It fails at once if that info has no connection string.
 */
using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DocumentDb;

public class PostgreSqlDocumentDatabaseConnectionInfoProvider : ISqlDocumentDatabaseConnectionInfoProvider
{
	public SqlConnectionInfo ConnectionInfo { get; }

	public PostgreSqlDocumentDatabaseConnectionInfoProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
	{
		SqlConnectionInfo connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
		// Only null is rejected; an empty connection string passes this check.
		if (connectionInfo.ConnectionString == null)
		{
			throw new InvalidOperationException("Sql Server connection string missing at document.database.connectionString");
		}
		ConnectionInfo = connectionInfo;
	}
}
