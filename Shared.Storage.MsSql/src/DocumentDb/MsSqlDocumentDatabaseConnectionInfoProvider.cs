/*
 * Resolves the document database connection from the Core entry of the global app settings.
 * Construction fails when that entry has no connection string.
 */
using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Shared.Storage.MsSql.DocumentDb
{
    public class MsSqlDocumentDatabaseConnectionInfoProvider : ISqlDocumentDatabaseConnectionInfoProvider
    {
        public MsSqlDocumentDatabaseConnectionInfoProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Core);
            // Only a null string is rejected here, and its contents are not checked.
            if (connectionInfo.ConnectionString == null)
            {
                throw new InvalidOperationException("Sql Server connection string missing at document.database.connectionString");
            }

            ConnectionInfo = connectionInfo;
        }

        public SqlConnectionInfo ConnectionInfo { get; }
    }
}
