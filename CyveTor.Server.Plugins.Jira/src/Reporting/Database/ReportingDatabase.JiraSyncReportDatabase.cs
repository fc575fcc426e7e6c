/*
 * Stores Jira sync reports in a cached document database and scopes every read, save and delete to
 * the current tenant's user id, which is written as the document's owner. Configure builds the
 * document mapping and the cache and must run before any other method, because the database field
 * stays null until then. SaveAsync and DeleteAsync take a per-id lock, re-read the stored document
 * under it, and then create, update or delete it. Documents owned by another tenant are treated as
 * absent.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

public class JiraSyncReportDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;

    private Tenant Tenant => _tenantAccessor.Tenant;

    /// <summary>
    /// Keyed lock over report ids as strings, so a save and a delete for the same id cannot
    /// interleave their read-then-write steps.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    private DocumentDatabaseWithCaching<JiraSyncReportDocument, int, JiraSyncReportDocument> _documentDatabase = null!;

    /// <summary>
    /// Contains reports belonging to this instance.
    /// Reports belonging to other instances can also exist in the database but are excluded from this collection.
    /// </summary>
    public JiraSyncReportDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory, ITenantAccessor tenantAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<JiraSyncReport[]> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(JiraSyncReportDatabase) + "." + nameof(GetAllAsync));
        var tenant = Tenant.UserId;

        // Loads every report from the cache and keeps only the current tenant's, so reports stored
        // for other owners never reach the caller.
        return (await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.OwnerId == tenant)
            .Select(i => i.CreateFromDocument())
            .ToArray();
    }

    public async Task<JiraSyncReport?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(JiraSyncReportDatabase) + "." + nameof(GetAsync));

        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

        // A report owned by another tenant yields null, the same as a missing one.
        return document != null && document.OwnerId == Tenant.UserId
            ? document.CreateFromDocument()
            : null;
    }

    public async Task<JiraSyncReport> SaveAsync(
        JiraSyncReport syncReport,
        CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(JiraSyncReportDatabase) + "." + nameof(SaveAsync));

        // Locking on the id keeps the lookup and the following create or update together with
        // respect to other saves and deletes of that id; every new report from CreateNew has Id 0,
        // so all their saves share the key "0".
        using var lck = await _updateLock.LockAsync(syncReport.Id.ToString(), cancellationToken)
            .ConfigureAwait(false);

        var tenant = Tenant.UserId;
        var document = await _documentDatabase
            .GetSingleAsync(syncReport.Id, cancellationToken)
            .ConfigureAwait(false);

        // A missing document, or one stored without a timestamp, is created afresh from the
        // report; any other document goes on to the owner check and an update.
        if (document?.Timestamp == null)
        {
            var dto = syncReport.CreateDto(tenant);
            var newDoc = await _documentDatabase.CreateAsync(dto, cancellationToken).ConfigureAwait(false);
            return newDoc.CreateFromDocument();
        }

        // An existing report under another owner is reported as not found, matching what GetAsync
        // returns for it, instead of being overwritten.
        if (document.OwnerId != tenant)
        {
            throw new DBConcurrencyException($"Jira sync report {document.Id} not found");
        }

        var updatedDoc = await _documentDatabase.UpdateAsync(syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
        return updatedDoc.CreateFromDocument();
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(JiraSyncReportDatabase) + "." + nameof(DeleteAsync));

        using var lck = await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false);

        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

        // Deleting a missing or foreign report returns quietly, so a repeated delete does nothing.
        if (document == null || document.OwnerId != Tenant.UserId)
        {
            return;
        }

        await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Deletes one id at a time through DeleteAsync, which takes that id's lock and re-checks
        // ownership, so a report removed after the listing is skipped.
        foreach (var id in documents
                     .Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Timestamp and OwnerId are left out of the serialized body and kept as document metadata:
        // the owner as the tenant id string, and the timestamp computed from the previous one by
        // parsing it and formatting its Next value.
        var documentConfiguration = DocumentConfiguration
            .Create<JiraSyncReportDocument>()
            .SetDocumentType("JiraSyncReport")
            .SetId(e => e.Id)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Copies the metadata back onto a loaded document, turning the string id and owner
                // into ints and leaving OwnerId null when the document has no owner.
                d.Id = Convert.ToInt32(dm.Id);
                d.OwnerId = dm.Owner == null ? (int?)null : Convert.ToInt32(dm.Owner);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            });

        // The caching database converts keys between int and string with Convert, reads each
        // document's id, its parsed timestamp and its update time, and is given a five-minute
        // span.
        _documentDatabase = _documentDatabaseFactory.Create<JiraSyncReportDocument, int, JiraSyncReportDocument>(
            DocumentDatabaseWithCachingConfiguration.Create<JiraSyncReportDocument, int, JiraSyncReportDocument>(
                documentConfiguration,
                d => d,
                Convert.ToInt32,
                d => d,
                Convert.ToString,
                e => e.Id,
                d => RandomSequence.Parse(d.Timestamp!),
                t => t.UpdatedUtcTime,
                TimeSpan.FromMinutes(5)));
    }
}
