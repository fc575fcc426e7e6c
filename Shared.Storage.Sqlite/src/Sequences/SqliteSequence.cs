using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Sequences;

namespace Shared.Storage.Sqlite.Sequences;

/// <summary>
/// Named integer counters stored as rows in the Sequence table. Writes to one name are serialized
/// by a process-wide lock keyed by that name.
/// </summary>
public class SqliteSequence : ISqlSequence
{
    /// <summary>
    /// The lock is static, so it serializes all instances within one process. Other processes are
    /// not covered by it.
    /// </summary>
    static readonly LockService _lockService = new();

    /// <summary>
    /// Reserves incrementBy consecutive values and returns the first one. For example, Value 10
    /// with incrementBy 5 becomes 15, and 11 is returned, reserving 11 through 15.
    /// </summary>
    public virtual async Task<int> GetNextValueAsync(
        IDatabaseQueryable queryable,
        string name,
        int incrementBy,
        bool immediateCommit,
        CancellationToken cancellationToken
    )
    {
        using (Profiler.Task($"SqliteSequence.GetNextValue (immediateCommit: {immediateCommit})"))
        {
            try
            {
                // Waits at most 3 seconds for the per-name lock before failing.
                using (await _lockService.LockSingleAsync(name, TimeSpan.FromSeconds(3), cancellationToken)
                           .ConfigureAwait(false))
                {
                    // When immediateCommit is true the work runs in its own transaction, committed
                    // here. Otherwise, or when the caller's queryable is a transaction already, it
                    // runs on the caller's queryable and commits with the caller's work: a
                    // transaction holds the database's only write lock, which a second one would
                    // wait for until the caller's ends.
                    using var transaction =
                        immediateCommit && queryable is not IDatabaseTransaction
                            ? await queryable.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false)
                            : null;

                    var queryableToUse = (IDatabaseQueryable?)transaction ?? queryable;

                    // Zero affected rows means the name has no row yet. The counter then starts at
                    // incrementBy and 1 is returned, reserving 1 through incrementBy.
                    if (await queryableToUse.ExecuteNonQueryAsync(
                            "update Sequence set Value = Value + @IncrementBy where Name = @Name",
                            new[]
                            {
                                DbQueryParameter.Create("Name", name), DbQueryParameter.Create("IncrementBy", incrementBy)
                            },
                            cancellationToken
                        ).ConfigureAwait(false) == 0)
                    {
                        await queryableToUse.ExecuteNonQueryAsync(
                            "insert into Sequence(Name, Value) values(@Name, @Value)",
                            new[]
                            {
                                DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", incrementBy)
                            },
                            cancellationToken
                        ).ConfigureAwait(false);

                        transaction?.Commit();

                        return 1;
                    }

                    // The value is read back after the increment, still under the lock, so the
                    // returned range follows from this update.
                    var value = (await queryableToUse.ExecuteScalarAsync(
                            "select Value from Sequence where Name = @Name",
                            new[] { DbQueryParameter.Create("Name", name) },
                            cancellationToken
                        ).ConfigureAwait(false)).AsInt32();
                    transaction?.Commit();
                    return value - incrementBy + 1;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", ex);
            }
        }
    }
}
