/*
 * Stores FreshBooks sync reports in a cached document database and limits every read, save and
 * delete to the current tenant's user id. Configure builds the underlying database and must run
 * before any other method, because the field it sets starts as null. Reads drop or reject
 * documents whose OwnerId is not the tenant's. Saves and deletes take a per-id async lock, so that
 * reading the existing document and the write that follows are not interleaved with another writer
 * on the same id.
 */
#nullable enable

using System.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

#region database

namespace CyveTor.Server.Plugins.FreshBooks.Reporting.Database;

public class FreshBooksSyncReportDatabase(
    DocumentDatabaseWithCachingFactory documentDatabaseFactory,
    ITenantAccessor tenantAccessor)
    : IDocumentDatabase
{
    private Tenant Tenant => tenantAccessor.Tenant;
    /// <summary>
    /// Assigned only in Configure; every other method dereferences it.
    /// </summary>
    private DocumentDatabaseWithCaching<FreshBooksSyncReportDocument, int, FreshBooksSyncReportDocument> _documentDatabase = null!;
    /// <summary>
    /// Keyed by the report id as a string.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public async Task<FreshBooksSyncReport[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("FreshBooksSyncReportDatabase.GetAllAsync");
        var tenant = Tenant.UserId;
        var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Loads every document through the cache and filters by owner in memory, so other tenants'
        // reports are never returned.
        return all.Where(d => d.OwnerId == tenant).Select(i => i.CreateFromDocument()).ToArray();
    }

    public async Task<FreshBooksSyncReport?> GetAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("FreshBooksSyncReportDatabase.GetAsync");
        var document = await _documentDatabase
            .GetSingleAsync(id, cancellationToken)
            .ConfigureAwait(false);
        // A report owned by another tenant comes back as null, the same as an id that does not
        // exist.
        if (document == null || document.OwnerId != Tenant.UserId)
            return null;
        return document.CreateFromDocument();
    }

    /// <summary>
    /// Updates or creates a record.
    /// </summary>
    public async Task<FreshBooksSyncReport> SaveAsync(
        FreshBooksSyncReport syncReport,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("FreshBooksSyncReportDatabase.SaveAsync");
        // Locking on the id string serializes saves and deletes of the same report: two saves of
        // id 7 both wait on "7", while different ids run in parallel.
        using var _1 = await _updateLock.LockAsync(syncReport.Id.ToString(), cancellationToken)
            .ConfigureAwait(false);
        var tenant = Tenant.UserId;
        var original = await _documentDatabase
            .GetSingleAsync(syncReport.Id, cancellationToken).ConfigureAwait(false);
        // No stored document, or one without a timestamp, counts as new and is created with the
        // current tenant as owner.
        if (original?.Timestamp == null)
        {
            var created = await _documentDatabase
                .CreateAsync(syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
            return created.CreateFromDocument();
        }

        // An existing id owned by another tenant raises a concurrency error instead of being
        // overwritten, and the message reports it as not found.
        if (original.OwnerId != tenant)
            throw new DBConcurrencyException($"FreshBooks sync report {original.Id} not found");

        var updated = await _documentDatabase
            .UpdateAsync(syncReport.CreateDto(tenant), cancellationToken).ConfigureAwait(false);
        return updated.CreateFromDocument();
    }

    public async Task DeleteAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("FreshBooksSyncReportDatabase.DeleteAsync");
        using var _1 = await _updateLock.LockAsync(id.ToString(), cancellationToken)
            .ConfigureAwait(false);
        var original = await _documentDatabase
            .GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // Missing or foreign ids are ignored, so deleting twice does nothing the second time.
        if (original == null || original.OwnerId != Tenant.UserId)
            return;

        await _documentDatabase.DeleteAsync(original, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        var results = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Each id is deleted through DeleteAsync, which reloads the document and re-checks the
        // owner under the per-id lock.
        foreach (var lt in results.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(lt, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Timestamp and OwnerId are left out of the serialized body; they come from store metadata
        // and are copied back onto the document by the update-metadata callback.
        var database = DocumentConfiguration.Create<FreshBooksSyncReportDocument>()
            .SetDocumentType("FreshBooksSyncReports")
            .SetId(e => e.Id, false)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                // Id and owner arrive in metadata as strings and are converted back to int; a
                // missing owner stays null.
                d.Id = Convert.ToInt32(dm.Id);
                d.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            });

        // Keys are converted between int and string with Convert. The parsed Timestamp and
        // UpdatedUtcTime of each document, and a five-minute span, are also passed to the caching
        // layer.
        _documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(
            database,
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

#endregion
