/*
 * Stores per-day synced Scoro time entry records in a cached document database, scoped to the
 * current tenant's user id. Configure builds the underlying database and must run before any other
 * method, because the field starts as null. Reads filter by OwnerId and saves stamp it. SaveAsync
 * and DeleteAsync take a per-id lock, so concurrent writes to one record run one at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Scoro.Sync.SyncedTimeEntries;

public class ScoroSyncedTimeEntriesDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Keyed by the record id as a string, so a save and a delete of the same id wait for each
    /// other while different ids proceed in parallel.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);
    private DocumentDatabaseWithCaching<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>
        _documentDatabase = null!;

    private Tenant Tenant => _tenantAccessor.Tenant;

    public ScoroSyncedTimeEntriesDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        ITenantAccessor tenantAccessor
    )
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<SyncedTimeEntriesByDay[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var __ = Profiler.Task("ScoroSyncTimeEntriesDatabase.GetAllAsync");

        var tenant = Tenant.UserId;
        // Loads documents of every tenant and filters by owner in memory, so other users' records
        // are never returned.
        var lts = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return lts.Where(d => d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }

    public async Task<SyncedTimeEntriesByDay> SaveAsync(
        SyncedTimeEntriesByDay syncedTimeEntries,
        CancellationToken cancellationToken = default
    )
    {
        using var _ = Profiler.Task("ScoroSyncTimeEntriesDatabase.SaveAsync");
        using var __ = await _updateLock.LockAsync(syncedTimeEntries.Id.ToString(), cancellationToken)
            .ConfigureAwait(false);

        var tenant = Tenant.UserId;

        // Read inside the lock, so the create-or-update choice below cannot race with another save
        // or delete of the same id.
        var currentValue = await _documentDatabase.GetSingleAsync(syncedTimeEntries.Id, cancellationToken)
            .ConfigureAwait(false);

        // No stored document, or one without a timestamp, is treated as new and created with the
        // current tenant as owner.
        if (currentValue?.Timestamp is null)
        {
            return (await _documentDatabase.CreateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
                .ConfigureAwait(false)).CreateFromDocument();
        }

        // A record owned by another tenant is reported as not found instead of being overwritten.
        if (currentValue.OwnerId != tenant)
        {
            throw new System.Data.DBConcurrencyException($"Scoro sync report {currentValue.Id} not found");
        }

        return (await _documentDatabase.UpdateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
            .ConfigureAwait(false)).CreateFromDocument();
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ScoroSyncTimeEntriesDatabase.DeleteAsync");
        using var __ = await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false);

        var currentValue = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Missing records and records of other tenants are ignored silently, so a second delete of
        // one id does nothing.
        if (currentValue is null || currentValue.OwnerId != Tenant.UserId) return;
        await _documentDatabase.DeleteAsync(currentValue, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var currentValues = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Each delete goes through DeleteAsync, which re-reads the record under its lock and
        // checks the owner again; no lock covers the whole loop.
        foreach (var id in currentValues.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Owner and timestamp are kept as document metadata rather than in the body. Each write's
        // timestamp comes from parsing the previous one as a RandomSequence and taking Next.
        var documentConfiguration = DocumentConfiguration.Create<SyncedTimeEntriesByDayDocument>()
            .SetDocumentType("ScoroSyncedTimeEntries")
            .SetId(e => e.Id, false)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(
                e => e.Timestamp,
                t => RandomSequence.Parse(t).Next().Format()
            )
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            // Properties that will be stored separately and are not needed in document.
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Restores the unserialized fields from metadata on read: the string id and owner
                // become ints, and a missing owner stays null.
                d.Id = Convert.ToInt32(dm.Id);
                d.OwnerId = dm.Owner != null ? Convert.ToInt32(dm.Owner) : null;
                d.Timestamp = dm.Timestamp!;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            });

        // The stored and domain types are the same document class, so the mapping functions are
        // identities, and ids convert between int and string with Convert.
        _documentDatabase = _documentDatabaseFactory
            .Create<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>(
                DocumentDatabaseWithCachingConfiguration
                    .Create(
                        documentConfiguration,
                        serialized => serialized,
                        Convert.ToInt32,
                        d => d,
                        (Func<int, string>)Convert.ToString,
                        d => d.Id,
                        d => RandomSequence.Parse(d.Timestamp),
                        d => d.UpdatedUtcTime,
                        TimeSpan.FromMinutes(5)
                    )
            );
    }
}
