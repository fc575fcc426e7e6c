/*
 * Stores yearly leave allowances per user in a cached document database and limits what each
 * caller can read or change. Configure must run first, because it describes how
 * AnnualLeaveDocument maps to stored documents and creates the database that every other method
 * uses. Reads pass through FilterAsync, which drops documents the caller may not see. Writes
 * require the EditLeave operation, run under a lock keyed by the leave id, and check ownership
 * against the tenant user. After a successful save, SaveAsync reports the before and after state
 * to the observer.
 */
using System.Data;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDatabase : IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Locked with the leave id as text, so saves and deletes of the same record do not interleave
    /// while other records proceed.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);
    /// <summary>
    /// Null until Configure runs, and any read or write before that throws a
    /// NullReferenceException.
    /// </summary>
    private DocumentDatabaseWithCaching<AnnualLeaveDocument, int, AnnualLeaveDocument> _documentDatabase;
    private readonly IObserver<AnnualLeaveDaysSaved> _allowedLeaveSavedObserver;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly AuthorizationReader _authorizationReader;

    /// <summary>
    /// When Tenant.UserId has a value, the methods below restrict reads and writes to leaves whose
    /// UserId equals it.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;

    public AnnualLeaveDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, ITenantAccessor tenantAccessor,
        IObserver<AnnualLeaveDaysSaved> leaveSavedObserver, IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor, AuthorizationReader authorizationReader)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
        _allowedLeaveSavedObserver = leaveSavedObserver;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _authorizationReader = authorizationReader;
    }

    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();

        var annualLeaves = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return await FilterAsync(annualLeaves, cancellationToken)
            .Select(i => i.CreateFromDocument())
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<AnnualLeave?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();

        var annualLeave = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

        if (annualLeave is null)
            return null;
    
        // The single document goes through the same filter as GetAllAsync, so a leave the caller
        // may not see returns null, just as a missing one does.
        return await FilterAsync(new[] { annualLeave }, cancellationToken)
            .Select(x => x.CreateFromDocument())
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<AnnualLeave?> SaveAsync(AnnualLeave annualLeave, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        AnnualLeave? annualLeaveBefore;
        AnnualLeave? annualLeaveAfter;

        using (await _updateLock.LockAsync(annualLeave.Id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;
        
            // A null Timestamp marks a leave that has not been stored yet, so it selects create
            // rather than update.
            if (annualLeave.Timestamp == null)
            {
                // adding new
                if (tenant != null && annualLeave.UserId != tenant)
                    throw new System.Security.SecurityException($"Annual leave for user {annualLeave.UserId} cannot be created");

                annualLeaveBefore = null;

                // CreateAsync may yield null, making annualLeaveAfter null; with annualLeaveBefore
                // also null, the AnnualLeaveDaysSaved constructor below then throws.
                annualLeaveAfter = (await _documentDatabase.CreateAsync(
                    AnnualLeaveDocument.Create(annualLeave),
                    cancellationToken).ConfigureAwait(false))?.CreateFromDocument();
            }
            else
            {
                // updating existing
                var annualLeaveDocumentBefore = await _documentDatabase.GetSingleAsync(annualLeave.Id,
                    cancellationToken).ConfigureAwait(false);

                // A missing record, a record of another user and an attempt to move a record to
                // another user all raise the same concurrency error, so the caller cannot tell
                // these cases apart.
                if (annualLeaveDocumentBefore is null ||
                    tenant != null && (annualLeaveDocumentBefore.UserId != tenant || annualLeave.UserId != tenant))
                    throw new DBConcurrencyException($"Annual leave {annualLeave.Id} not found");

                annualLeaveBefore = annualLeaveDocumentBefore.CreateFromDocument();

                annualLeaveAfter = (await _documentDatabase.UpdateAsync(
                    AnnualLeaveDocument.Create(annualLeave),
                    cancellationToken).ConfigureAwait(false)).CreateFromDocument();
            }
        }

        // The observer is notified after the lock is released, and only when the save succeeded,
        // since every failure above throws first.
        _allowedLeaveSavedObserver.OnNext(new AnnualLeaveDaysSaved(annualLeaveBefore, annualLeaveAfter));

        return annualLeaveAfter;
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task();

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        using (await _updateLock.LockAsync(id.ToString(), cancellationToken).ConfigureAwait(false))
        {
            var tenant = Tenant.UserId;

            var annualLeaveDocument = await _documentDatabase.GetSingleAsync(id, cancellationToken)
                .ConfigureAwait(false);

            // Missing records and records of another user are skipped without an error, so
            // deleting the same id twice does not fail.
            if (annualLeaveDocument == null || tenant != null && annualLeaveDocument.UserId != tenant)
                return;

            await _documentDatabase.DeleteAsync(annualLeaveDocument, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // UserId and Timestamp are left out of the serialised body. UserId travels as the document
        // owner and Timestamp as document metadata, and the metadata callback below copies them
        // back with Id and the update time. The computed key joins owner and year with a slash, so
        // user 7 gets keys of the form "7/" followed by the year.
        var configuration = DocumentConfiguration.Create<AnnualLeaveDocument>()
            .SetDocumentType("AnnualLeave")
            .SetId(e => e.Id, false)
            .SetComputedOwner(e => e.UserId.ToString())
            .SetComputedKey(e => $"{e.UserId}/{e.Year}")
            .DoNotSerialize(u => u.UserId)
            .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
            .DoNotSerialize(e => e.Timestamp)
            .SetUpdateDocumentMetadata((d, dm) =>
            {
                d.Id = Convert.ToInt32(dm.Id);
                // Owner holds the user id as text, e.g. "7", which Convert.ToInt32 turns back into
                // 7.
                d.UserId = Convert.ToInt32(dm.Owner);
                d.Timestamp = dm.Timestamp;
                d.UpdatedUtcTime = dm.UpdatedUtcTime;
                return d;
            });

        _documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<
            AnnualLeaveDocument,
            int, // key
            AnnualLeaveDocument>(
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

    private async IAsyncEnumerable<AnnualLeaveDocument> FilterAsync(IEnumerable<AnnualLeaveDocument> annualLeaves,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // There are three cases. A tenant with a user id sees only that user's leaves, and a
        // caller authorised for EditLeave sees all of them. Anyone else sees their own leaves plus
        // those of users that the authorisation reader returns as EditLeave targets for them.
        if (Tenant.UserId != null)
        {
            foreach (var al in annualLeaves.Where(al => al.UserId == Tenant.UserId))
            {
                yield return al;
            }
        }
        else if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditLeave))
        {
            foreach (var al in annualLeaves)
            {
                yield return al;
            }
        }
        else
        {
            var targetUsers =
                await _authorizationReader.GetTargetUsersForOperationAsync(
                    AuthorizationUser.Create(_userAccessor.User),
                    Operation.EditLeave,
                    cancellationToken).ConfigureAwait(false);

            // A hash set keeps each membership test cheap while the leaves are filtered.
            var targetUserIds = targetUsers.Select(u => u.UserId).ToHashSet();

            foreach (var al in annualLeaves.Where(al =>
                         al.UserId == _userAccessor.User.UserId || targetUserIds.Contains(al.UserId)))
            {
                yield return al;
            }
        }
    }
}
