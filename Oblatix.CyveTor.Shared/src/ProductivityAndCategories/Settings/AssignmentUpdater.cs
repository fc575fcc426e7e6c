using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Changes the stored assignments: reads them all, takes changes in memory and writes the
/// difference on CommitAsync. Only one updater is open at a time (the factory's lock is held until
/// Dispose).
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private readonly ProductivityAssignmentDatabase _database;
    private readonly Dictionary<AssignmentKey, ProductivityAssignmentDocument> _stored;
    private readonly Dictionary<AssignmentKey, AssignmentValue> _current;
    private readonly IDisposable _lock;

    internal AssignmentUpdater(ProductivityAssignmentDatabase database, ProductivityAssignmentDocument[] stored, IDisposable @lock)
    {
        _database = database;
        _lock = @lock;
        _stored = new Dictionary<AssignmentKey, ProductivityAssignmentDocument>();
        foreach (var document in stored)
            _stored[document.ToAssignment().Key] = document;
        _current = _stored.ToDictionary(kv => kv.Key, kv => kv.Value.ToAssignment().Value);
    }

    public Assignment[] GetAssignments() => _current.Select(kv => new Assignment(kv.Key, kv.Value)).ToArray();

    public void Update(AssignmentKey key, AssignmentValue value) => _current[key] = value;

    public void Delete(AssignmentKey key) => _current.Remove(key);

    public void DeleteAll() => _current.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        foreach (var assignment in GetAssignments().Where(predicate))
            _current.Remove(assignment.Key);
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        foreach (var (key, document) in _stored.ToArray())
        {
            if (_current.TryGetValue(key, out var value) && value != AssignmentValue.Empty)
            {
                if (value != document.ToAssignment().Value)
                    _stored[key] = await _database.UpdateAsync(ProductivityAssignmentDocument.From(new Assignment(key, value), document.Id, document.Timestamp),
                        cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _database.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
                _stored.Remove(key);
            }
        }

        foreach (var (key, value) in _current.Where(kv => !_stored.ContainsKey(kv.Key) && kv.Value != AssignmentValue.Empty).ToArray())
            _stored[key] = await _database.CreateAsync(ProductivityAssignmentDocument.From(new Assignment(key, value)), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _lock.Dispose();
}

public class AssignmentUpdaterFactory
{
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private readonly ProductivityAssignmentDatabase _database;

    public AssignmentUpdaterFactory(ProductivityAssignmentDatabase database)
    {
        _database = database;
    }

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken = default)
    {
        await Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await _database.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return new AssignmentUpdater(_database, stored, new Releaser());
        }
        catch
        {
            Lock.Release();
            throw;
        }
    }

    private sealed class Releaser : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                Lock.Release();
        }
    }
}
