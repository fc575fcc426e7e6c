using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Makes the cached stores of one database and switches their caches on and off.
/// </summary>
public class DocumentDatabaseWithCachingFactory : ICacheThingsAsync
{
    private readonly SqlDocumentDatabase _sqlDocumentDatabase;
    private readonly ISqlDatabaseProvider _databaseProvider;
    private readonly SqlConnectionInfo _connectionInfo;
    private readonly List<Action<bool>> _setCacheEnabled = new();
    private bool _cacheEnabled = true;

    public DocumentDatabaseWithCachingFactory(SqlDocumentDatabase sqlDocumentDatabase, ISqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
    {
        _sqlDocumentDatabase = sqlDocumentDatabase;
        _databaseProvider = databaseProvider;
        _connectionInfo = connectionInfo;
    }

    public DocumentDatabaseWithCaching<TEntity, TId, TDto> Create<TEntity, TId, TDto>(DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto> configuration)
        where TDto : class
        where TId : notnull
    {
        var documentDatabase = new DocumentDatabase(_databaseProvider, _sqlDocumentDatabase, _connectionInfo);
        var database = new DocumentDatabaseWithCaching<TEntity, TId, TDto>(documentDatabase, configuration);
        lock (_setCacheEnabled)
        {
            _setCacheEnabled.Add(database.SetCacheEnabled);
            database.SetCacheEnabled(_cacheEnabled);
        }
        return database;
    }

    public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
    {
        lock (_setCacheEnabled)
        {
            _cacheEnabled = enabled;
            foreach (var setCacheEnabled in _setCacheEnabled)
                setCacheEnabled(enabled);
        }
        return Task.CompletedTask;
    }
}
