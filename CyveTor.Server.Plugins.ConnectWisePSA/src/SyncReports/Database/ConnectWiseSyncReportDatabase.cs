/*
 * Stores sync reports per tenant in a cached document database, keyed by integer id. Every read,
 * save and delete compares the document's OwnerId with the current tenant's UserId, so one tenant
 * never sees or removes another's reports. Save and single deletes take a lock keyed by the report
 * id, so calls on the same id run one at a time. Configure builds the underlying database and must
 * run before any other method, since every method uses that field.
 */
using System.Data;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using CyveTor.Server.Plugins.ConnectWisePSA.SynReports;
using CyveTor.Server.Plugins.ConnectWisePSA.SynReports.Database;

namespace CyveTor.Server.Plugins.ConnectWisePSA.SyncReports.Database;

public class ConnectWiseSyncReportDatabase : IDocumentDatabase
{
    private readonly AsyncLockWithKey _updateLock = new(true);
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    /// <summary>
    /// Set only in Configure; until then every data method fails with a NullReferenceException.
    /// </summary>
    private DocumentDatabaseWithCaching<ConnectWiseSyncReportDocument, int, ConnectWiseSyncReportDocument> _documentDatabase;
    private readonly ITenantAccessor _tenantAccessor;
    private Tenant Tenant => _tenantAccessor.Tenant;

    public ConnectWiseSyncReportDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, ITenantAccessor tenantAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }
    /// <summary>
    /// Loads every tenant's documents and filters by owner in memory, so the cost grows with all
    /// stored reports, not just this tenant's.
    /// </summary>
    public async Task<ConnectWiseSyncReport[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ConnectWiseSyncReportDatabase.GetAllAsync");
        var tenant = Tenant.UserId;
        return (await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }
    public async Task<ConnectWiseSyncReport> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ConnectWiseSyncReportDatabase.GetAsync");
        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Another tenant's report is returned as null, exactly like a missing one.
        if (document == null || document.OwnerId != Tenant.UserId)
        {
            return null;
        }
        return document.CreateFromDocument();
    }

    public async Task<ConnectWiseSyncReport> SaveAsync(ConnectWiseSyncReport syncReport, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ConnectWiseSyncReportDatabase.SaveAsync");
        // The key is the report id as a string, so all new reports (id 0) share one lock key and
        // are created one at a time.
        using var token = await _updateLock.LockAsync(syncReport.Id.ToString(), cancellationToken).ConfigureAwait(false);

        var newTenant = Tenant.UserId;
        var oldDocument = await _documentDatabase.GetSingleAsync(syncReport.Id, cancellationToken).ConfigureAwait(false);
        // No stored document, or one without a timestamp, means the report is new. An existing
        // document has a timestamp because metadata copies it back onto the document.
        if (oldDocument?.Timestamp == null)
        {
            var document = await _documentDatabase.CreateAsync(syncReport.CreateDto(newTenant), cancellationToken).ConfigureAwait(false);
            return document.CreateFromDocument();
        }
        else
        {
            // A document owned by another tenant is reported as not found, so its existence is not
            // revealed.
            if (oldDocument.OwnerId != newTenant)
            {
                throw new DBConcurrencyException($"ConnectWise sync report {oldDocument.Id} not found");
            }
            var document = await _documentDatabase.UpdateAsync(syncReport.CreateDto(newTenant), cancellationToken).ConfigureAwait(false);
            return document.CreateFromDocument();
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("ConnectWiseSyncReportDatabase.DeleteAsync");
        using var token = await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false);
        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        if (document == null || document.OwnerId != Tenant.UserId)
        {
            return;
        }
        await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Enumerates outside any lock. Each DeleteAsync then takes its own per-id lock and checks
    /// ownership again, so a report already removed meanwhile is silently skipped.
    /// </summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var newTenant = Tenant.UserId;
        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var ids = documents.Where(lt => lt.OwnerId == newTenant)
            .Select(lt => lt.Id);
        foreach (var id in ids)
        {
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        var configuration = DocumentConfiguration.Create<ConnectWiseSyncReportDocument>()
        .SetDocumentType("ConnectWiseSyncReports")
        .SetId(e => e.Id)
        .SetComputedOwner(lt => lt.OwnerId != null ? lt.OwnerId.ToString() : null)
        .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
        .SetUpdatedUtcTime(e => e.UpdatedUtcTime)
        .DoNotSerialize(e => e.Timestamp)
        .DoNotSerialize(o => o.OwnerId)
        .SetUpdateDocumentMetadata((d, dm) =>
        {
            // Convert.ToInt32 throws if the stored id or owner string is not numeric.
            d.Id = Convert.ToInt32(dm.Id);
            d.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
            d.Timestamp = dm.Timestamp;
            d.UpdatedUtcTime = d.UpdatedUtcTime;
            return d;
        });
        // Maps documents to themselves, converts keys between int and string, and takes the id,
        // timestamp and update time from each document.
        _documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
            configuration,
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
