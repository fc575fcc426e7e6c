/*
 * Stores per-day synced time entry records in a cached document database, scoped to the current
 * tenant's user id. Configure must run before any other method, because it builds the underlying
 * database that the others dereference. Reads load every document and filter by owner. Save and
 * delete take a per-id async lock and check ownership before changing anything. Records are
 * converted between the domain type and the stored document with CreateDto and CreateFromDocument.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Harvest.Sync.SyncedTimeEntries;

public class HarvestSyncedTimeEntriesDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;

    /// <summary>
    /// Null until Configure runs. Every data method uses it through the null-forgiving operator.
    /// </summary>
    private DocumentDatabaseWithCaching<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>?
        _documentDatabase;

    private Tenant Tenant => _tenantAccessor.Tenant;

    /// <summary>
    /// Keyed by the record id as a string, so only writes to the same id wait on each other.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);

    public HarvestSyncedTimeEntriesDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        ITenantAccessor tenantAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<SyncedTimeEntriesByDay[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("HarvestSyncTimeEntriesDatabase.GetAllAsync");
        var tenant = Tenant.UserId;

        // Fetches every stored document and filters them to the tenant in memory.
        var items = await _documentDatabase!.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        return items
            .Where(d =>
                d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }

    public async Task<SyncedTimeEntriesByDay> SaveAsync(
        SyncedTimeEntriesByDay syncedTimeEntries,
        CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("HarvestSyncTimeEntriesDatabase.SaveAsync");
        using var _ = await _updateLock.LockAsync(syncedTimeEntries.Id.ToString(), cancellationToken)
            .ConfigureAwait(false);
        var tenant = Tenant.UserId;

        var document = await _documentDatabase!.GetSingleAsync(syncedTimeEntries.Id, cancellationToken)
            .ConfigureAwait(false);

        // A missing document, or one with no timestamp, is treated as new and created. Otherwise
        // the existing document is updated.
        if (document?.Timestamp == null)
        {
            return (await _documentDatabase!.CreateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
                .ConfigureAwait(false)).CreateFromDocument();
        }

        // A record with this id that another tenant owns is reported as not found rather than
        // overwritten.
        if (document.OwnerId != tenant)
        {
            throw new DBConcurrencyException($"Harvest sync report {document.Id} not found");
        }

        return (await _documentDatabase!.UpdateAsync(syncedTimeEntries.CreateDto(tenant), cancellationToken)
            .ConfigureAwait(false)).CreateFromDocument();
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("HarvestSyncTimeEntriesDatabase.DeleteAsync");

        using var _ = await _updateLock.LockAsync(id.ToString(), cancellationToken)
            .ConfigureAwait(false);

        var document = await _documentDatabase!.GetSingleAsync(id, cancellationToken)
            .ConfigureAwait(false);

        // Missing or foreign records are ignored without error, so deleting the same id twice is
        // harmless.
        if (document == null || document.OwnerId != Tenant.UserId)
        {
            return;
        }

        await _documentDatabase!.DeleteAsync(document, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;

        var all = await _documentDatabase!.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each delete re-reads its document under the lock for that id, so a record removed in the
        // meantime is skipped.
        foreach (var id in all.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(id, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // The id comes from the document itself. Owner and timestamp are kept as store metadata
        // and are not serialized. Each write advances the timestamp by parsing it as a
        // RandomSequence and formatting its next value.
        var documentConfiguration = DocumentConfiguration.Create<SyncedTimeEntriesByDayDocument>()
            .SetDocumentType("HarvestSyncedTimeEntries")
            .SetId(e => e.Id, false)
            .SetComputedOwner(d => d.OwnerId == null ? null : d.OwnerId.Value.ToString())
            .SetComputedTimestamp(e => e.Timestamp,
                t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Copies store metadata back onto the document. The owner string is parsed to an
                // int, and a null owner stays null.
                d.Id = Convert.ToInt32(dm.Id);
                d.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            });

        // The document serves as both the stored and the domain type. Ids convert between int and
        // string, and the parsed timestamp and the UpdatedUtcTime are handed to the caching layer.
        _documentDatabase =
            _documentDatabaseFactory.Create<SyncedTimeEntriesByDayDocument, int, SyncedTimeEntriesByDayDocument>(
                DocumentDatabaseWithCachingConfiguration.Create(
                    documentConfiguration,
                    doc => doc,
                    Convert.ToInt32,
                    doc => doc,
                    Convert.ToString,
                    e => e.Id,
                    d => RandomSequence.Parse(d.Timestamp),
                    d => d.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)));
    }
}
