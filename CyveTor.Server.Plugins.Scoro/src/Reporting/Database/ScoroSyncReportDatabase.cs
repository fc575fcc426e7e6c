/*
 * Stores Scoro sync reports for the current tenant in a caching document database and maps the
 * stored documents to and from ScoroSyncReport. Configure must run before any other member,
 * because it is what creates the underlying database. Every read keeps only documents whose
 * OwnerId matches the tenant's UserId. Saves and deletes for the same report id are serialized
 * through a keyed async lock. ScoroSyncReportDocument and ScoroSyncReportItemDocument are the
 * persisted shapes, and each converts itself back into its domain type.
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
using Oblatix.CyveTor.Shared.Time;

namespace CyveTor.Server.Plugins.Scoro.Reporting.Database;

public class ScoroSyncReportDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Stays null until Configure assigns it, so calling any data method before Configure fails
    /// with a NullReferenceException.
    /// </summary>
    private DocumentDatabaseWithCaching<ScoroSyncReportDocument, int, ScoroSyncReportDocument> _documentDatabase = null!;
    private Tenant Tenant => _tenantAccessor.Tenant;
    /// <summary>
    /// Keyed by the report id as a string, so concurrent saves or deletes of one report run one at
    /// a time, while different reports proceed in parallel.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public ScoroSyncReportDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, ITenantAccessor tenantAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<ScoroSyncReport[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ScoroSyncReportDatabase.GetAllAsync"))
        {
            var tenant = Tenant.UserId;
            var allDocuments = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Tenant filtering happens in memory after every document has been loaded, so the cost
            // grows with the total number of reports across all tenants.
            var documents = allDocuments.Where(d => d.OwnerId == tenant);
            return documents.Select(i => i.CreateFromDocument()).ToArray();
        }
    }

    public async Task<ScoroSyncReport?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ScoroSyncReportDatabase.GetAsync"))
        {
            var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            // A report owned by another tenant gives the same null as a missing one, so callers
            // cannot tell whether the id exists.
            if (document == null || document.OwnerId != Tenant.UserId)
                return null;

            return document.CreateFromDocument();
        }
    }

    public async Task<ScoroSyncReport> SaveAsync(ScoroSyncReport syncReport, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ScoroSyncReportDatabase.SaveAsync"))
        using (await _updateLock.LockAsync(syncReport.Id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;
            var previous = await _documentDatabase.GetSingleAsync(syncReport.Id, cancellationToken).ConfigureAwait(false);
            // A missing document, or one with no timestamp, is created rather than updated, so
            // saving a new report with an unused id inserts it.
            if (previous?.Timestamp == null)
            {
                var created = await _documentDatabase.CreateAsync(syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
                return created.CreateFromDocument();
            }

            // An existing report owned by another tenant is never overwritten; the message says
            // "not found" so ownership is not disclosed.
            if (previous.OwnerId != tenant)
                throw new DBConcurrencyException($"Scoro sync report {previous.Id} not found");

            var document = await _documentDatabase.UpdateAsync(syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
            return document.CreateFromDocument();
        }
    }

    /// <summary>
    /// Missing or foreign reports are ignored without error, so deleting twice is harmless.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ScoroSyncReportDatabase.DeleteAsync"))
        using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            if (document == null || document.OwnerId != Tenant.UserId)
                return;

            await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each id goes back through DeleteAsync, which re-reads the document and checks the owner
    /// under the per-id lock, so a report removed in the meantime is skipped.
    /// </summary>
    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var allDocuments = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var documentId in allDocuments.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(documentId, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Timestamp and OwnerId are excluded from the serialized body and come from document
        // metadata. Each new timestamp is the stored one parsed as a RandomSequence and advanced
        // with Next.
        var configuration = DocumentConfiguration.Create<ScoroSyncReportDocument>()
            .SetDocumentType("ScoroSyncReports")
            .SetId(e => e.Id, false)
            .SetComputedOwner(lt => lt.OwnerId == null ? null : lt.OwnerId.ToString())
            .SetComputedTimestamp(
                e => e.Timestamp,
                timestamp => RandomSequence.Parse(timestamp).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
                    {
                        // Metadata holds the id and owner as strings, so they are converted back
                        // to int here; an absent owner stays null.
                        d.Id = Convert.ToInt32(dm.Id);
                        d.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
                        d.Timestamp = dm.Timestamp;
                        d.UpdatedUtcTime = d.UpdatedUtcTime;
                        return d;
                    }
            );

        // The mapping functions are identities because the stored type and the cached type are the
        // same class. The int key converts to and from strings with Convert, and the version comes
        // from parsing Timestamp.
        _documentDatabase = _documentDatabaseFactory
            .Create<ScoroSyncReportDocument, int, ScoroSyncReportDocument>(
                DocumentDatabaseWithCachingConfiguration.Create(
                    configuration,
                    d => d,
                    Convert.ToInt32,
                    d => d,
                    Convert.ToString,
                    e => e.Id,
                    d => RandomSequence.Parse(d.Timestamp),
                    t => t.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)
                )
            )
            ;
    }
}

/// <summary>
/// Persisted form of one sync report; OwnerId and Timestamp are filled from metadata rather than
/// from the serialized body.
/// </summary>
public class ScoroSyncReportDocument(
    int id,
    int? ownerId,
    ScoroSyncReportItemDocument[]? updates,
    DateTime? sentUtcTime,
    DateTime syncStartUtcTime,
    DateTime syncEndUtcTime,
    string timestamp,
    DateTime updatedUtcTime)
{
    public int Id { get; set; } = id;
    public int? OwnerId { get; set; } = ownerId;
    public ScoroSyncReportItemDocument[]? Updates { get; set; } = updates;
    public DateTime? SentUtcTime { get; set; } = sentUtcTime;
    public DateTime SyncStartUtcTime { get; set; } = syncStartUtcTime;
    public DateTime SyncEndUtcTime { get; set; } = syncEndUtcTime;
    public string Timestamp { get; set; } = timestamp;
    public DateTime UpdatedUtcTime { get; set; } = updatedUtcTime;

    public ScoroSyncReport CreateFromDocument()
    {
        // Assumes Updates is set; if it were null, Select would throw an ArgumentNullException.
        return new ScoroSyncReport(
            Id,
            Updates!.Select(x => x.FromDocument()).ToArray(),
            SentUtcTime,
            SyncStartUtcTime,
            SyncEndUtcTime,
            RandomSequence.Parse(Timestamp),
            UpdatedUtcTime);
    }
}

/// <summary>
/// Persisted form of one per-user sync entry; the nested user values are stored as their own
/// document types.
/// </summary>
public record ScoroSyncReportItemDocument(
    ScoroUserReportDocument ScoroUser,
    CyveTorUserDocument CyveTorUser,
    string? Tag,
    int? EventId,
    DateOnly Date,
    TimeSpanMinutes? OldDuration,
    TimeSpanMinutes? NewDuration,
    string? Exception,
    DateTime SyncUtcTime)
{
    /// <summary>
    /// Mirrors FromDocument field for field, so adding a field to either type means changing both
    /// methods.
    /// </summary>
    public static ScoroSyncReportItemDocument ToDocument(ScoroSyncReportItem item)
    {
        return new ScoroSyncReportItemDocument(
            ScoroUserReportDocument.ToDocument(item.ScoroUser),
            CyveTorUserDocument.ToDocument(item.CyveTorUser),
            item.Tag,
            item.EventId,
            item.Date,
            item.OldDuration,
            item.NewDuration,
            item.Exception,
            item.SyncUtcTime
        );
    }

    public ScoroSyncReportItem FromDocument()
    {
        return new ScoroSyncReportItem(
            ScoroUser.FromDocument(),
            CyveTorUser.FromDocument(),
            Tag,
            EventId,
            Date,
            OldDuration,
            NewDuration,
            Exception,
            SyncUtcTime
        );
    }
}
