using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;

namespace Oblatix.CyveTor.Shared.Databases.Sql;

/// <summary>
/// Makes cached stores on any database reached through a provider and connection info (the
/// DocumentDatabaseWithCachingFactory is bound to one), and switches their caches on and off.
/// </summary>
public class SqlDocumentDatabaseWithCachingFactory : ICacheThingsAsync
{
    private readonly SqlDocumentDatabase _sqlDocumentDatabase;
    private readonly List<DocumentDatabaseWithCachingFactory> _factories = new();
    private bool _cacheEnabled = true;

    public SqlDocumentDatabaseWithCachingFactory(SqlDocumentDatabase sqlDocumentDatabase)
    {
        _sqlDocumentDatabase = sqlDocumentDatabase;
    }

    public DocumentDatabaseWithCaching<TEntity, TId, TDto> Create<TEntity, TId, TDto>(
        ISqlDatabaseProvider databaseProvider,
        SqlConnectionInfo connectionInfo,
        DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto> configuration)
        where TDto : class
        where TId : notnull
    {
        var factory = new DocumentDatabaseWithCachingFactory(_sqlDocumentDatabase, databaseProvider, connectionInfo);
        lock (_factories)
        {
            _factories.Add(factory);
            factory.EnableCacheAsync(_cacheEnabled, CancellationToken.None);
        }
        return factory.Create(configuration);
    }

    public async Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
    {
        DocumentDatabaseWithCachingFactory[] factories;
        lock (_factories)
        {
            _cacheEnabled = enabled;
            factories = _factories.ToArray();
        }
        foreach (var factory in factories)
            await factory.EnableCacheAsync(enabled, cancellationToken).ConfigureAwait(false);
    }
}
