namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// All documents of one type, kept in memory. The first read loads them; the copy is dropped when
/// it has not been read for the expiration time, or when caching is switched off. Writes go to
/// the database first and then to the copy.
/// </summary>
public class DocumentDatabaseWithCaching<TEntity, TId, TDto>
    where TDto : class
    where TId : notnull
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto> _configuration;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly object _syncRoot = new();
    private Dictionary<TId, TEntity>? _cache;
    private DateTime _lastReadUtc;
    private bool _cacheEnabled = true;

    internal DocumentDatabaseWithCaching(DocumentDatabase documentDatabase, DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDto> configuration)
    {
        _documentDatabase = documentDatabase;
        _configuration = configuration;
        documentDatabase.Configure(configuration.DocumentConfiguration);
    }

    public async Task<TEntity[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var cache = await GetCacheAsync(cancellationToken).ConfigureAwait(false);
        lock (_syncRoot)
            return cache.Values.ToArray();
    }

    public async Task<TEntity?> GetSingleAsync(TId id, CancellationToken cancellationToken = default)
    {
        var cache = await GetCacheAsync(cancellationToken).ConfigureAwait(false);
        lock (_syncRoot)
            return cache.GetValueOrDefault(id);
    }

    public async Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        return (await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Create(entity)], cancellationToken).ConfigureAwait(false)).Single();
    }

    public async Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        return (await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Update(entity)], cancellationToken).ConfigureAwait(false)).Single();
    }

    public async Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        await ExecuteBatchAsync([DocumentDatabaseBatchCommand.Delete(entity)], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the commands in order in one transaction; returns the created and updated objects.
    /// </summary>
    public async Task<TEntity[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TEntity>[] commands, CancellationToken cancellationToken = default)
    {
        var results = new List<TEntity>();
        var changes = new List<(TId Id, TEntity? Entity)>();
        using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var command in commands)
            {
                var dto = _configuration.ConvertToSerializableDocument(command.Document);
                switch (command.Type)
                {
                    case DocumentDatabaseBatchCommandType.Create:
                    case DocumentDatabaseBatchCommandType.Update:
                        var saved = command.Type == DocumentDatabaseBatchCommandType.Create
                            ? await transaction.CreateAsync(dto, cancellationToken).ConfigureAwait(false)
                            : await transaction.UpdateAsync(dto, cancellationToken).ConfigureAwait(false);
                        var entity = _configuration.LoadDocument(saved)
                                     ?? throw new InvalidOperationException($"Document {_configuration.DocumentConfiguration.DocumentType} could not be loaded");
                        results.Add(entity);
                        changes.Add((_configuration.GetId(entity), entity));
                        break;
                    case DocumentDatabaseBatchCommandType.Delete:
                        await transaction.DeleteAsync(dto, cancellationToken).ConfigureAwait(false);
                        changes.Add((_configuration.GetId(command.Document), default));
                        break;
                }
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        lock (_syncRoot)
        {
            if (_cache != null)
            {
                foreach (var (id, entity) in changes)
                {
                    if (entity is null)
                        _cache.Remove(id);
                    else
                        _cache[id] = entity;
                }
            }
        }
        return results.ToArray();
    }

    internal void SetCacheEnabled(bool enabled)
    {
        lock (_syncRoot)
        {
            _cacheEnabled = enabled;
            _cache = null;
        }
    }

    private async Task<Dictionary<TId, TEntity>> GetCacheAsync(CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (_cache != null && DateTime.UtcNow - _lastReadUtc > _configuration.ExpirationTimeFromLastRead)
                _cache = null;
            if (_cache != null)
            {
                _lastReadUtc = DateTime.UtcNow;
                return _cache;
            }
        }

        await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_syncRoot)
            {
                if (_cache != null)
                    return _cache;
            }
            var loaded = new Dictionary<TId, TEntity>();
            await foreach (var dto in _documentDatabase.GetAsync<TDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
            {
                if (_configuration.LoadDocument(dto) is { } entity)
                    loaded[_configuration.GetId(entity)] = entity;
            }
            lock (_syncRoot)
            {
                _lastReadUtc = DateTime.UtcNow;
                if (_cacheEnabled)
                    _cache = loaded;
            }
            return loaded;
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
