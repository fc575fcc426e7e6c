/*
 * Stores tenant-scoped leave types in a cached document database, converting between LeaveType
 * values and LeaveTypeDocument records on each read and write. Configure must run before any other
 * method, since it creates the store they all use. Reads drop documents whose owner differs from
 * the current tenant's user id. Saves and deletes also check authorization, and a keyed async lock
 * makes them run one at a time per leave-type id. Owner and timestamp live in document metadata,
 * not the serialized body.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public class LeaveTypeDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// Keyed by the leave-type id as text, so concurrent saves or deletes of one id run one at a
    /// time; new types from CreateNew all share the key "0".
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);
    private Tenant Tenant => _tenantAccessor.Tenant;

    private DocumentDatabaseWithCaching<LeaveTypeDocument, int, LeaveTypeDocument> _documentDatabase = null!;

    public LeaveTypeDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        ITenantAccessor tenantAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("LeaveTypeDatabase.GetAllAsync", null))
        {
            #pragma warning disable CA1508
            int? tenant = Tenant.UserId;
            LeaveTypeDocument[] allDocuments = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // This is a lifted int? comparison: when the tenant's UserId is null, only documents
            // with a null OwnerId match.
            return allDocuments.Where(d => d.OwnerId == tenant).Select(i => i.CreateLeaveType()).ToArray();
        }
    }

    public async Task<LeaveType?> GetAsync(int id, CancellationToken cancellationToken)
    {
        using (Profiler.Task("LeaveTypeDatabase.GetAsync", null))
        {
            #pragma warning disable CA1508
            LeaveTypeDocument? document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            if (document == null || document.OwnerId != Tenant.UserId)
                return null;
            return document.CreateLeaveType();
        }
    }

    public async Task<LeaveType> SaveAsync(LeaveType leaveType, CancellationToken cancellationToken)
    {
        using (Profiler.Task("LeaveTypeDatabase.SaveAsync", null))
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

            using (await _updateLock.LockAsync(leaveType.Id.ToString(), cancellationToken).ConfigureAwait(false))
            {
                #pragma warning disable CA1508
                int? tenant = Tenant.UserId;
                LeaveTypeDocument? d = await _documentDatabase.GetSingleAsync(leaveType.Id, cancellationToken).ConfigureAwait(false);
                // A missing document, or one without a timestamp, is treated as new and created;
                // the incoming Id is passed into the created document unchanged.
                if (d?.Timestamp == null)
                {
                    LeaveTypeDocument c = await _documentDatabase.CreateAsync(LeaveTypeDocument.Create(leaveType, tenant), cancellationToken).ConfigureAwait(false);
                    return c.CreateLeaveType();
                }
                // Another tenant's document is reported as a concurrency failure rather than
                // overwritten.
                if (d.OwnerId != tenant)
                    throw new System.Data.DBConcurrencyException($"Leave type {d.Id} not found");

                LeaveTypeDocument u = await _documentDatabase.UpdateAsync(LeaveTypeDocument.Create(leaveType, tenant), cancellationToken).ConfigureAwait(false);
                return u.CreateLeaveType();
            }
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        using (Profiler.Task("LeaveTypeDatabase.DeleteAsync", null))
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

            using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
            {
                #pragma warning disable CA1508
                LeaveTypeDocument? document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
                // Missing ids and other tenants' ids are ignored silently, so deleting the same id
                // twice does nothing the second time.
                if (document == null || document.OwnerId != Tenant.UserId)
                {
                    return;
                }

                await _documentDatabase.DeleteAsync(document, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Requires the Everything operation; each per-id delete below also checks EditLeave on the
        // same token.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Everything);

        int? tenant = Tenant.UserId;
        // A null tenant would match every unowned document through the lifted comparison below, so
        // it is rejected before anything is read.
        if (tenant == null)
            throw new InvalidOperationException($"Tenant should never be null when deleting all leave types of deleted user");

        LeaveTypeDocument[] leaveTypes = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Ids are collected from one snapshot, and DeleteAsync re-reads each document and
        // re-checks its ownership under the lock.
        foreach (int id in leaveTypes.Where(lt => lt.OwnerId == tenant).Select(lt => lt.Id))
        {
            await DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // Owner and timestamp are kept as metadata only. The owner is computed from OwnerId as
        // text, and each write derives the new timestamp by parsing the current one and taking its
        // Next value.
        DocumentConfiguration<LeaveTypeDocument> documentConfiguration = DocumentConfiguration.Create<LeaveTypeDocument>()
            .SetDocumentType("LeaveType")
            .SetId(lt => lt.Id, false)
            .SetComputedOwner(lt => lt.OwnerId?.ToString())
            .DoNotSerialize(lt => lt.OwnerId)
            .SetComputedTimestamp(lt => lt.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(lt => lt.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp);
            
        // Copies the id, owner, timestamp and update time from metadata back onto the record,
        // which is why those four properties are settable; a null owner stays null.
        documentConfiguration = documentConfiguration.SetUpdateDocumentMetadata((lt, dm) =>
        {
            lt.Id = Convert.ToInt32(dm.Id);
            lt.OwnerId = dm.Owner == null ? null : Convert.ToInt32(dm.Owner);
            lt.Timestamp = dm.Timestamp;
            lt.UpdatedUtcTime = dm.UpdatedUtcTime;
            return lt;
        });

        // Documents serve as their own loaded and serialized form; cached entries expire five
        // minutes after their last read.
        _documentDatabase = _documentDatabaseFactory.Create(
            DocumentDatabaseWithCachingConfiguration.Create<LeaveTypeDocument, int, LeaveTypeDocument>(
                documentConfiguration: documentConfiguration,
                loadDocument: lt => lt,
                convertIdFromString: Convert.ToInt32,
                convertToSerializableDocument: lt => lt,
                convertIdToString: Convert.ToString,
                getId: lt => lt.Id,
                getTimestamp: lt => RandomSequence.Parse(lt.Timestamp),
                getUpdatedUtcTime: t => t.UpdatedUtcTime,
                expirationTimeFromLastRead: TimeSpan.FromMinutes(5)));
    }
}
