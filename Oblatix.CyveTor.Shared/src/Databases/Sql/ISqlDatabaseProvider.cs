using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// Gives the database for a connection info, for one kind of SQL server.
/// </summary>
public interface ISqlDatabaseProvider
{
    ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);

    /// <summary>
    /// The kind of a provider exception, or null when it is none of the known kinds.
    /// </summary>
    SqlDatabaseExceptionType? GetExceptionType(Exception ex);
}
