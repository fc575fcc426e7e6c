/*
 * Stores leave records in a cached document database and limits reads, saves and deletes to the
 * current tenant's user. Configure builds the underlying store, so it must run before any other
 * member is used. Reads turn stored documents into Leave values and rewrite the approval status
 * according to the current app setting. Saves and deletes check edit permission and are serialized
 * per leave id under a keyed lock. After each save, the before and after states go to the
 * LeaveSaved observer.
 */
using System.Data;
using System.Linq.Expressions;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public class LeaveDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, ITenantAccessor tenantAccessor, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings appSettings, IObserver<LeaveSaved> leaveSavedObserver, AuthorizationReader authorizationReader) : IDocumentDatabase
{
    /// <summary>
    /// Keyed by the leave id as a string, so a save and a delete of the same leave run one after
    /// the other, while different leaves can proceed at the same time.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    private Tenant Tenant => tenantAccessor.Tenant;
    /// <summary>
    /// Assigned by Configure and null until then.
    /// </summary>
    private DocumentDatabaseWithCaching<LeaveDocument, int, LeaveDocument> _documentDatabase = null!;
    
    public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("LeaveDatabase.GetAllAsync");
        var tenant = Tenant.UserId;
        var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var approvalStatusTransformation = GetApprovalStatusTransformation();
        // A null tenant user id returns every document; otherwise only that user's leaves are
        // kept, e.g. tenant user 7 keeps documents whose UserId is 7.
        return documents.Where(d => tenant == null || d.UserId == tenant).Select(i => i.CreateLeave(approvalStatusTransformation)).ToArray();
    }

    public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("LeaveDatabase.GetAsync");
        var document = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
        // A leave owned by a user other than the tenant's reads as missing rather than failing.
        if (document == null || (Tenant.UserId != null && document.UserId != Tenant.UserId))
            return null;

        return document.CreateLeave(GetApprovalStatusTransformation());
    }

    public async Task<Leave> SaveAsync(Leave leave, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("LeaveDatabase.SaveAsync");
        // Checked before locking against the incoming owner; if the save changes the owner, the
        // stored owner is checked as well below.
        await AssertAuthorizedForEditLeaveAsync(leave.UserId, cancellationToken).ConfigureAwait(false);
        Leave createdLeave;
        Leave? leaveBefore;
        using (await _updateLock.LockAsync(leave.Id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;
            var existingDocument = await _documentDatabase.GetSingleAsync(leave.Id, cancellationToken).ConfigureAwait(false);
            if (existingDocument == null)
            {
                // CreateLeave(null) here and below applies no status mapping, so a stored status
                // that cannot be parsed throws.
                createdLeave = (await _documentDatabase.CreateAsync(LeaveDocument.Create(leave), cancellationToken).ConfigureAwait(false)).CreateLeave(null);
                leaveBefore = null;
            }
            else
            {
                // A leave that belongs to another tenant user is reported as a concurrency
                // failure, not as an authorization error.
                if (existingDocument == null || (tenant != null && existingDocument.UserId != tenant))
                    throw new DBConcurrencyException($"Leave {leave.Id} not found");

                if (existingDocument.UserId != leave.UserId)
                    await AssertAuthorizedForEditLeaveAsync(existingDocument.UserId, cancellationToken).ConfigureAwait(false);

                // Built with the same status mapping that reads use.
                leaveBefore = existingDocument.CreateLeave(GetApprovalStatusTransformation()); 
                createdLeave = (await _documentDatabase.UpdateAsync(LeaveDocument.Create(leave), cancellationToken).ConfigureAwait(false)).CreateLeave(null);
            }
        }
        
        // Raised only after the lock is released; leaveBefore is null when the leave was just
        // created.
        leaveSavedObserver.OnNext(new LeaveSaved(leaveBefore, createdLeave));
        return createdLeave;
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("LeaveDatabase.DeleteAsync");
        using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var existingDocument = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
            // Missing or foreign leaves are ignored without error, so deleting the same id twice
            // does nothing the second time.
            if (existingDocument == null || (Tenant.UserId != null && existingDocument.UserId != Tenant.UserId))
                return;

            // Permission is checked against the stored owner, which is known only after the read.
            await AssertAuthorizedForEditLeaveAsync(existingDocument.UserId, cancellationToken).ConfigureAwait(false);
            await _documentDatabase.DeleteAsync(existingDocument, cancellationToken).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// UserId is kept out of the body and stored as the owner string. Each write's timestamp is the
    /// next value after the previous RandomSequence. The metadata callback copies id, owner and
    /// timestamp back onto the documents that come from the store.
    /// </summary>
    public void Configure()
    {
        var configuration = DocumentConfiguration.Create<LeaveDocument>()
            .SetDocumentType(nameof(Leave))
            .SetId(e => e.Id)
            .SetComputedOwner(e => e.UserId.ToString())
            .DoNotSerialize(u => u.UserId)
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime) 
            .DoNotSerialize(e => e.Timestamp)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                d.Id = Convert.ToInt32(dm.Id);
                d.UserId = Convert.ToInt32(dm.Owner);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = d.UpdatedUtcTime;
                return d;
            });
        // Cached documents expire five minutes after their last read.
        _documentDatabase = documentDatabaseFactory.Create<LeaveDocument, int , LeaveDocument>(
            DocumentDatabaseWithCachingConfiguration.Create(
                configuration,
                a => a,
                Convert.ToInt32,
                a => a,
                Convert.ToString,
                e => e.Id,
                d => RandomSequence.Parse(d.Timestamp),
                t =>t.UpdatedUtcTime, 
                expirationTimeFromLastRead: TimeSpan.FromMinutes(5)));
    }

    /// <summary>
    /// Reads the app setting on every call. When approval is not required, every status reads as
    /// NotRequired. When it is required, a missing or NotRequired status reads as Approved and
    /// other statuses stay as stored, e.g. a leave stored as NotRequired shows Approved once
    /// approval is switched on.
    /// </summary>
    private Func<LeaveApprovalStatus?, LeaveApprovalStatus> GetApprovalStatusTransformation()
    {
        LeaveApprovalStatus ApprovalRequired(LeaveApprovalStatus? approvalStatus) => approvalStatus is null or LeaveApprovalStatus.NotRequired ? LeaveApprovalStatus.Approved : approvalStatus.Value;
        LeaveApprovalStatus ApprovalNotRequired(LeaveApprovalStatus? _) => LeaveApprovalStatus.NotRequired;
        return !appSettings.GetSnapshot().GetLeaveApprovalRequired() ? ApprovalNotRequired : ApprovalRequired;
    }
    
    /// <summary>
    /// Editing one's own leave needs no further check; for another user's leave, the caller's token
    /// must pass AssertAuthorizedAsync for EditLeave on that user.
    /// </summary>
    private async Task AssertAuthorizedForEditLeaveAsync(int leaveUserId, CancellationToken cancellationToken)
    {
        if(userAccessor.HasValue && leaveUserId != userAccessor.User.UserId)
            await authorizationReader.AssertAuthorizedAsync(authorizationTokenAccessor.Token, leaveUserId, Operation.EditLeave, cancellationToken);
    }
}

public static class LeaveDatabaseExtensions
{
    public static async Task<LeaveType> GetAnnualLeaveType(this LeaveTypeDatabase leaveTypeDatabase, CancellationToken cancellationToken = default)
    {
        var leaveTypes = await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Single throws unless exactly one leave type is marked AnnualLeave.
        return leaveTypes.Single(lt => lt.SpecialType == SpecialLeaveType.AnnualLeave);
    }
}
