using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// One SQL database reached through one connection info.
/// </summary>
public interface ISqlDatabase
{
    string DatabaseType { get; }

    string ConnectionInfoKey { get; }

    int MaxActiveConnections { get; }

    Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);

    Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
}
