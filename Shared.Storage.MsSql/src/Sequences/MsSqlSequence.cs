/*
 * Keeps named integer counters in the Sequence table and reads, sets, advances or deletes them
 * through the IDatabaseQueryable the caller passes. The two writing methods take a per-name lock
 * from a shared LockService with a three-second timeout. When immediateCommit is true, they run
 * inside their own transaction started from queryable.Database and commit it before returning;
 * otherwise their statements run on the given queryable as is. Both writers update first and
 * insert only when no row changed, so a counter is created on first use. Any failure inside them
 * is rethrown as InvalidOperationException carrying the name and value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Sequences;

namespace Shared.Storage.MsSql.Sequences
{
    public class MsSqlSequence : ISqlSequence
    {
        /// <summary>
        /// Static, so every MsSqlSequence instance locks through the same service and the same
        /// per-name keys.
        /// </summary>
        private static readonly LockService _lockService = new LockService();

        public async Task<int?> GetCurrentValueAsync(
            IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            var result = await queryable.ExecuteScalarAsync(
                $"select Value From Sequence where Name = @Name",
                new DbQueryParameter[] { DbQueryParameter.Create("Name", name) },
                cancellationToken).ConfigureAwait(false);

            // The nullable return type lets a name with no row come back as null rather than a
            // number.
            return result.AsNullableInt32();
        }

        public async Task SetCurrentValueAsync(
            IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"MsSqlSequence.SetCurrentValue (immediateCommit: {immediateCommit})"))
            {
                try
                {
                    using (await _lockService.LockSingleAsync(name, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
                    {
                        // A using block accepts null, so with immediateCommit false there is no
                        // transaction to dispose here.
                        using (var transaction = immediateCommit ? await queryable.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false) : null)
                        {
                            var queryParameters = new DbQueryParameter[]
                            {
                                DbQueryParameter.Create("Name", name),
                                DbQueryParameter.Create("Value", value)
                            };

                            // The cast gives both operands of ?? one type; statements run on the
                            // new transaction when there is one, else on the caller's queryable.
                            var queryableToUse = (IDatabaseQueryable)transaction ?? queryable;

                            var result = await queryableToUse.ExecuteNonQueryAsync(
                                    $"update Sequence set Value = @Value where Name = @Name",
                                    queryParameters,
                                    cancellationToken)
                                .ConfigureAwait(false);

                            // Zero affected rows means the name has no row yet, so it is inserted
                            // with the requested value.
                            if (result == 0)
                            {
                                await queryableToUse.ExecuteNonQueryAsync(
                                        $"insert into Sequence(Name, Value) values(@Name, @Value)",
                                        queryParameters,
                                        cancellationToken)
                                    .ConfigureAwait(false);
                            }

                            // Commits only after the update or insert has run; with no
                            // transaction, committing is left to whoever owns the queryable.
                            transaction?.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation and lock failures are caught here too, so they also reach the
                    // caller as InvalidOperationException.
                    throw new InvalidOperationException($"Error updating sequence: {name}, {value}", ex);
                }
            }
        }


        /// <summary>
        /// Reserves a block of incrementBy values and returns the first one. For example, a stored
        /// 10 with incrementBy 5 becomes 15 and the method returns 11, so the caller owns 11
        /// through 15.
        /// </summary>
        public async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task($"MsSqlSequence.GetNextValue (immediateCommit: {immediateCommit})"))
            {
                try
                {
                    using (await _lockService.LockSingleAsync(name, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
                    {
                        using (var transaction = immediateCommit ? await queryable.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false) : null)
                        {
                            var queryableToUse = (IDatabaseQueryable)transaction ?? queryable;

                            var result = await queryableToUse.ExecuteNonQueryAsync(
                                    $"update Sequence set Value = Value + @IncrementBy where Name = @Name",
                                    new DbQueryParameter[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("IncrementBy", incrementBy) },
                                    cancellationToken)
                                .ConfigureAwait(false);

                            // A new name starts at incrementBy and the method returns 1, so the
                            // caller owns 1 through incrementBy, matching the formula used for
                            // existing rows.
                            if (result == 0)
                            {
                                await queryableToUse.ExecuteNonQueryAsync(
                                        $"insert into Sequence(Name, Value) values(@Name, @Value)",
                                        new DbQueryParameter[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", incrementBy) },
                                        cancellationToken)
                                    .ConfigureAwait(false);

                                transaction?.Commit();
                                
                                return 1;
                            }
                            else
                            {
                                // The value is read back after the update within the same lock
                                // and, when immediateCommit is true, the same transaction.
                                var sequence = (await queryableToUse.ExecuteScalarAsync(
                                        $"select Value from Sequence where Name = @Name",
                                        new DbQueryParameter[] { DbQueryParameter.Create("Name", name) },
                                        cancellationToken)
                                    .ConfigureAwait(false))
                                    .AsInt32();
                                
                                transaction?.Commit();
                                
                                // The stored value is the last number of the block, so subtracting
                                // incrementBy and adding 1 gives its first number.
                                return sequence - incrementBy + 1;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", ex);
                }
            }
        }

        public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            var result = await queryable.ExecuteNonQueryAsync(
                    $"delete from Sequence where Name = @Name",
                    new DbQueryParameter[] { DbQueryParameter.Create("Name", name) },
                    cancellationToken)
                .ConfigureAwait(false);

            // True only when exactly one row was removed; a missing name gives false.
            return result == 1;
        }
    }
}
