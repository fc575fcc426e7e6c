/*
 * Stores sync reports per tenant in a cached document database and hides other tenants' reports
 * from reads, saves and deletes. Configure must run before any other method, because it builds the
 * database that the other methods use without a null check. Reads filter documents by comparing
 * OwnerId with the current tenant's UserId. Saves and deletes lock on the report id, so writes to
 * one report run one at a time. CreateFromDocument turns documents into reports, and CreateDto
 * turns reports into documents stamped with the tenant id.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Harvest.Reporting.Database;

public class HarvestSyncReportDatabase : IDocumentDatabase
{
    private DocumentDatabaseWithCaching<HarvestSyncReportDocument, int, HarvestSyncReportDocument>?
        _documentDatabase;
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly AsyncLockWithKey _updateLock = new(true);
    private readonly ITenantAccessor _tenantAccessor;

    /// <summary>
    /// The tenant is read again on each access, so methods that need the id more than once copy it
    /// into a local first.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;

    public HarvestSyncReportDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        ITenantAccessor tenantAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }
    
    public async Task<HarvestSyncReport[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();
        var tenant = Tenant.UserId;
        // Every document is loaded and the tenant filter runs in memory, so the cost grows with
        // all tenants' reports, not just this tenant's.
        var documents = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
            
        return documents
            .Where(d => d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }

    public async Task<HarvestSyncReport?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();
        var doc = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            
        // A report owned by another tenant comes back as null, the same as one that does not
        // exist.
        return doc == null || doc.OwnerId != Tenant.UserId ? null : doc.CreateFromDocument();
    }

    public async Task<HarvestSyncReport> SaveAsync(HarvestSyncReport syncReport, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();
        // The lock key is the id as a string, so report 7 locks "7". This stops the
        // read-then-write below from interleaving with other saves or deletes of the same report.
        using var __ = await _updateLock.LockAsync(syncReport.Id.ToString(), cancellationToken).ConfigureAwait(false);
        var tenant = Tenant.UserId;

        var existingDoc = await _documentDatabase!.GetSingleAsync(syncReport.Id, cancellationToken).ConfigureAwait(false);
            
        // A stored document with no Timestamp is treated as absent, so the report is created
        // rather than updated.
        if (existingDoc?.Timestamp == null) //new
        {
            var newDoc = await _documentDatabase.CreateAsync(
                syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
                
            return newDoc.CreateFromDocument();
        }

        // Another tenant's report is rejected with a not-found message, which does not reveal that
        // it exists.
        if (existingDoc.OwnerId != tenant)
            throw new DBConcurrencyException($"Harvest sync report {existingDoc.Id} not found");

        var updatedDoc = await _documentDatabase.UpdateAsync(
            syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
            
        return updatedDoc.CreateFromDocument();
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();
        using var __ = await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false);
        var existingDoc = await _documentDatabase!.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Deleting a missing report or another tenant's report does nothing and raises no error.
        if (existingDoc == null || existingDoc.OwnerId != Tenant.UserId)
            return;

        await _documentDatabase.DeleteAsync(existingDoc, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var docsToDelete = await _documentDatabase!.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // This is a lazy query over the array that was already fetched. Each id then goes through
        // DeleteAsync, which reads the document again and takes that id's lock.
        var idsToDelete = docsToDelete
            .Where(lt => lt.OwnerId == tenant)
            .Select(lt => lt.Id);
            
        foreach (var id in idsToDelete)
        {
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Id, Timestamp and OwnerId are kept as metadata, not in the serialized body. The metadata
        // callback copies them back and converts the string id and owner to int: owner "42"
        // becomes 42, and a null owner stays null.
        var documentConfiguration =  DocumentConfiguration.Create<HarvestSyncReportDocument>()
            .SetDocumentType("HarvestSyncReports")
            .SetId(e => e.Id, false)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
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

        // The delegates pass documents through unchanged. They use Convert.ToInt32 and
        // Convert.ToString between the int key and its string form, and e.Id as the key selector.
        _documentDatabase = _documentDatabaseFactory
            .Create<HarvestSyncReportDocument, int, HarvestSyncReportDocument>(
                DocumentDatabaseWithCachingConfiguration.Create<HarvestSyncReportDocument, int, HarvestSyncReportDocument>(
                    documentConfiguration,
                    d => d,
                    Convert.ToInt32,
                    d => d,
                    Convert.ToString,
                    e => e.Id,
                    d => RandomSequence.Parse(d.Timestamp),
                    t => t.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)));
            
        
    }
}
