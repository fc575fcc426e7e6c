using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Sequences;

/// <summary>
/// Named counters kept in the database.
/// </summary>
public interface ISqlSequence
{
    /// <summary>
    /// Reserves incrementBy values and returns the first; a new counter starts at 1. With
    /// immediateCommit the change is committed in a transaction of its own.
    /// </summary>
    Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken);
}
