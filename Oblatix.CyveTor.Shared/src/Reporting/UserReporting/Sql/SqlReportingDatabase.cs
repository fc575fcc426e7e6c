using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

namespace Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;

/// <summary>
/// The database the report tables are in: opens connections and transactions on it. Its tables
/// come from the "ActivityReport" database updaters, so it has no documents to configure.
/// </summary>
public class SqlReportingDatabase : IDocumentDatabase
{
    private readonly ISqlDatabaseProvider _databaseProvider;
    private readonly ISqlActivityReportDatabaseProvider _provider;
    private ISqlDatabase? _database;

    public SqlReportingDatabase(ISqlDatabaseProvider databaseProvider, ISqlActivityReportDatabaseProvider provider)
    {
        _databaseProvider = databaseProvider;
        _provider = provider;
    }

    public ISqlDatabase Database => _database ??= _databaseProvider.GetDatabase(_provider.ConnectionInfo);

    public Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken) => Database.OpenConnectionAsync(cancellationToken);

    public Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken) => Database.StartTransactionAsync(cancellationToken);

    public void Configure()
    {
    }
}
