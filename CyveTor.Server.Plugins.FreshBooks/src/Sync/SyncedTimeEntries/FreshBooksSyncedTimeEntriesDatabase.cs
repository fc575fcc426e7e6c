/*
 * Stores per-tenant records of synced time entries in a cached document database. Each document
 * carries an owner id, and reads, saves and deletes only act on documents whose owner matches the
 * current tenant's UserId. Configure must run before any other method, because it builds the
 * underlying database. Saves and deletes take a lock keyed by the document id, so concurrent
 * writes to the same id run one at a time.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.SyncedTimeEntries
{
    public class FreshBooksSyncedTimeEntriesDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
        private readonly ITenantAccessor _tenantAccessor;

        /// <summary>
        /// Stays null until Configure assigns it, so calls made before Configure dereference null.
        /// </summary>
        private DocumentDatabaseWithCaching<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>
            _documentDatabase = null!;

        private Tenant Tenant => _tenantAccessor.Tenant;

        private readonly AsyncLockWithKey _updateLock = new(true);

        public FreshBooksSyncedTimeEntriesDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory,
            ITenantAccessor tenantAccessor)
        {
            _documentDatabaseFactory = documentDatabaseFactory;
            _tenantAccessor = tenantAccessor;
        }

        public async Task<SyncedTimeEntriesByDay[]> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("FreshBooksSyncTimeEntriesDatabase.GetAllAsync");
            var tenant = Tenant.UserId;
            // Loads every tenant's documents, then keeps only the current tenant's before
            // converting them.
            return (await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(d => d.OwnerId == tenant)
                .Select(i => i.CreateFromDocument())
                .ToArray();
        }

        public async Task<SyncedTimeEntriesByDay> SaveAsync(SyncedTimeEntriesByDay syncedTimeEntries,
            CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("FreshBooksSyncTimeEntriesDatabase.SaveAsync");
            // The lock covers the read and the following create or update, so two saves of one id
            // cannot both decide to create.
            using var _ = await _updateLock.LockAsync(
                    syncedTimeEntries.Id.ToString()!,
                    cancellationToken)
                .ConfigureAwait(false);
            var tenant = Tenant.UserId;
            var current = await _documentDatabase.GetSingleAsync(syncedTimeEntries.Id,
                cancellationToken).ConfigureAwait(false);

            // Covers both a missing document and one without a timestamp; either way a new
            // document is created with the current tenant as owner.
            if (current?.Timestamp == null)
            {
                return (await _documentDatabase.CreateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
                    .ConfigureAwait(false)).CreateFromDocument();
            }

            // A document owned by another tenant is reported as not found rather than overwritten.
            if (current.OwnerId != tenant)
            {
                throw new DBConcurrencyException($"FreshBooks sync report {current.Id} not found");
            }

            // The DTO is stamped with the current tenant, so ownership is kept on update.
            return (await _documentDatabase.UpdateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
                .ConfigureAwait(false))
                .CreateFromDocument();
        }

        public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("FreshBooksSyncTimeEntriesDatabase.DeleteAsync");
            using var _ = await _updateLock
                .LockAsync(
                    id.ToString()!,
                    cancellationToken)
                .ConfigureAwait(false);
            var doc = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            // Missing documents and documents owned by another tenant are ignored silently.
            if (doc == null || doc.OwnerId != Tenant.UserId)
            {
                return;
            }

            await _documentDatabase.DeleteAsync(doc, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
        {
            var tenant = Tenant.UserId;
            var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Each delete goes through DeleteAsync, so it takes the per-id lock and checks the
            // owner again, skipping ids that vanished or changed owner since the listing.
            foreach (var id in all.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
            {
                await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Configure()
        {
            // Owner and timestamp are kept out of the serialized body and live in document
            // metadata: the owner is the id as a string, and each write's timestamp is the next
            // value of the RandomSequence parsed from the current one.
            var configuration = DocumentConfiguration
                .Create<SyncedTimeEntriesByDayDocument>()
                .SetDocumentType("FreshBooksSyncedTimeEntries")
                .SetId(e => e.Id)
                .SetComputedOwner(lt => lt.OwnerId is null ? null : lt.OwnerId.Value.ToString())
                .SetComputedTimestamp(
                    e => e.Timestamp,
                    t => RandomSequence.Parse(t).Next().Format())
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime)
                .DoNotSerialize(e => e.Timestamp)
                .DoNotSerialize(o => o.OwnerId)
                .SetUpdateDocumentMetadata((d, dm) =>
                {
                    d.Id = Convert.ToInt32(dm.Id);
                    d.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
                    d.Timestamp = dm.Timestamp;
                    d.UpdatedUtcTime = d.UpdatedUtcTime;
                    return d;
                });
            _documentDatabase = _documentDatabaseFactory.Create<SyncedTimeEntriesByDayDocument, int,
                SyncedTimeEntriesByDayDocument>(
                DocumentDatabaseWithCachingConfiguration.Create<SyncedTimeEntriesByDayDocument, int,
                    SyncedTimeEntriesByDayDocument>(
                    configuration,
                    o => o,
                    Convert.ToInt32,
                    o => o,
                    Convert.ToString!,
                    e => e.Id,
                    d => RandomSequence.Parse(d.Timestamp),
                    d => d.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)));
        }
    }
}
