using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

public static class DatabaseTransactionHelper
{
    /// <summary>
    /// Opens a connection and begins a transaction on it; the connection is released again when
    /// the transaction cannot be begun.
    /// </summary>
    public static async Task<DbTransaction> StartTransactionAsync(
        Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
        Action<DbConnection> releaseConnection,
        Func<DbConnection, DbTransaction> beginTransaction,
        CancellationToken cancellationToken)
    {
        var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return beginTransaction(connection);
        }
        catch
        {
            releaseConnection(connection);
            throw;
        }
    }
}
