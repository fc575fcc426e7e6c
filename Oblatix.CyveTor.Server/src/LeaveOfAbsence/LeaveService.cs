/*
 * Manages leave records: reading and filtering them, creating and updating them, moving them
 * through the approval and deletion workflow, and deciding which operations the current user may
 * perform on each. Every mutation first checks the allowed operations for the leave's owner, which
 * combine global settings, the current user's authorization and the leave's approval status.
 * Writes to existing leaves go through LockLeaveForUpdateAsync, which reads the leave, authorizes
 * the operation, takes the per-user async lock and reads the leave again with an optional
 * timestamp check. ExecuteLeaveOperationAsync then saves a new status or deletes the row. Creation
 * takes the same lock, and notifications are sent only after the lock is released.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Writes for one leave owner are serialized through a single keyed lock, and the approval setting
/// is read from a fresh settings snapshot on each call.
/// </summary>
public class LeaveService
{
	private readonly LeaveDatabase _leaveDatabase;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly LeaveNotificationSender _leaveNotificationSender;
	private readonly IUserDatabase _userDatabase;
	private readonly AuthorizationReader _authorizationReader;
	/// <summary>
	/// Keyed by the leave owner's user id as a string, so creates and updates for the same user
	/// cannot interleave, while different users proceed in parallel.
	/// </summary>
	private readonly AsyncLockWithKey _updateLockWithKey = new(true);

	public LeaveService(
		LeaveDatabase leaveDatabase,
		LeaveTypeDatabase leaveTypeDatabase,
		IUserAccessor userAccessor,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings globalAppSettings,
		LeaveNotificationSender leaveNotificationSender,
		IUserDatabase userDatabase,
		AuthorizationReader authorizationReader)
	{
		_leaveDatabase = leaveDatabase;
		_leaveTypeDatabase = leaveTypeDatabase;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
		_leaveNotificationSender = leaveNotificationSender;
		_userDatabase = userDatabase;
		_authorizationReader = authorizationReader;
	}

	/// <summary>
	/// Plain lookup with no authorization check; it yields null when the database has no such
	/// leave, which LockLeaveForUpdateAsync turns into an exception.
	/// </summary>
	public async Task<Leave?> GetAsync(int leaveId, CancellationToken cancellationToken = default)
	{
		var leave = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false);
		return leave;
	}

	public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken = default)
	{
		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		return leaves;
	}

	/// <summary>
	/// Loads every leave and filters in memory, so cost grows with the total number of leaves, not
	/// the query size.
	/// </summary>
	public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(GetAsync)}({nameof(LeaveQuery)})");

		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// A null UserIds matches all users; the date test keeps any leave whose inclusive range
		// overlaps the query, e.g. query 5..10 keeps a leave 10..12 because 5 <= 12 and 10 >= 10.
		var filtered = leaves.Where(l =>
			(query.UserIds == null || query.UserIds.Contains(l.UserId))
			&& query.From <= l.To && query.To >= l.From);

		// The approval-required setting is passed as a delegate, so OnlyApproved reads it only
		// when it needs it.
		return filtered.OnlyApproved(query.OnlyApproved, () => _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired()).ToArray();
	}

	public async Task<Leave[]> GetAnnualLeavesAsync(LeaveQuery query, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(GetAnnualLeavesAsync)}");

		// The type is resolved before the query runs, and only leaves with that exact type id
		// survive the filter.
		var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType(cancellationToken).ConfigureAwait(false);
		var allLeaves = await GetAsync(query, cancellationToken).ConfigureAwait(false);

		return allLeaves.Where(l => l.LeaveTypeId == annualLeaveType.Id).ToArray();
	}

	/// <summary>
	/// Answers for the current user only, and is used both when creating leaves and when building
	/// allowed-operation sets.
	/// </summary>
	public async Task<bool> CanCurrentUserSkipApproval()
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(CanCurrentUserSkipApproval)}");

		var snapshot = _globalAppSettings.GetSnapshot();

		if (!snapshot.GetLeaveApprovalRequired())
		{
			// With approval switched off, every user counts as able to skip it.
			return true;
		}

		// User is allowed to skip approval if they can edit leaves and team content for his team, or if setting is set so that team editor can skip
		var isAuthorized = await _authorizationReader.IsAuthorizedAsync(_authorizationTokenAccessor.Token, _userAccessor.User.UserId, Operation.EditLeave).ConfigureAwait(false);
		// The reader check above is against the current user's own id, while this one asks whether
		// the token itself grants EditLeave; both must pass unless the team-content-editor setting
		// replaces the token check.
		var tokenAuthorized = _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditLeave);
		var teamContentEditorCanSkip = snapshot.GetTeamContentEditorCanSkipApproval();
		var isAllowedToSkipApproval = isAuthorized && (tokenAuthorized || teamContentEditorCanSkip);

		return isAllowedToSkipApproval;
	}

	public async Task<Leave> CreateAsync(int leaveUserId, DateOnly from, DateOnly to, int typeId, DayFractionType dayFractionType, int? approverId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(CreateAsync)}");

		// The setting is read once here so the approver rules, the approver check and the initial
		// status all use the same value.
		var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
		if (isLeaveApprovalRequired)
		{
			// Default to current user
			approverId ??= _userAccessor.User.UserId;
		}
		else if (approverId != null)
		{
			// Passing an approver while approval is off is a caller error, not something silently
			// ignored.
			throw new InvalidOperationException("Approver is not allowed when leave approval is not required");
		}

		// With the default above, a user creating their own leave with no approver becomes their
		// own approver, so this check also applies to that case.
		if (approverId == leaveUserId && !await CanCurrentUserSkipApproval())
		{
			throw new SecurityException("Current user is not allowed to approve their own leave.");
		}

		// Equal dates are accepted, giving a one-day leave.
		if (to < from)
		{
			throw new ArgumentException("From date is bigger than To date");
		}

		// There is no leave yet, so null is passed; the allowed operations are then computed from
		// the owner id with no approval status.
		await AssertOperationAllowedAsync(null!, leaveUserId, LeaveOperation.Create, cancellationToken).ConfigureAwait(false);
		// Confirms the approver exists, is not archived and has EditLeave over the leave's owner.
		await CheckApproverAsync(leaveUserId, approverId, cancellationToken).ConfigureAwait(false);

		// Example: with approval required, if current user 7 creates a leave for user 9 and names
		// approver 7, it starts Approved; if the approver is 12, it starts ApprovalRequested.
		var leave = Leave.CreateNew(
			leaveUserId,
			typeId,
			from,
			to,
			// Auto approve leaves if the leave is created by the approver himself
			isLeaveApprovalRequired
				? _userAccessor.User.UserId == approverId ? LeaveApprovalStatus.Approved : LeaveApprovalStatus.ApprovalRequested
				: LeaveApprovalStatus.ApprovalNotRequired,
			dayFractionType,
			approverId: approverId);

		// MT-18680 Take lock using leaveUserId only so that we'll prevent even the same leave's being updated in multiple instances.
		// Create lock with leaveUserId could technically be taken only for the edited period, but that would introduce more complexity. 
		Leave savedLeave;
		// The overlap check and the save happen under the same lock, so two concurrent creates for
		// one user cannot both see a free period and both be stored.
		using (await _updateLockWithKey.LockAsync(leaveUserId.ToString(), cancellationToken))
		{
			var leaveForDaysExists = await LeaveForDaysExists(leave, cancellationToken).ConfigureAwait(false);
			if (leaveForDaysExists)
			{
				// An overlapping leave makes this return null despite the non-nullable return
				// type, and no notification is sent, so callers must test the result.
				return null!;
			}

			// Only the saved copy is returned and used for notifications.
			savedLeave = await _leaveDatabase.SaveAsync(leave, cancellationToken).ConfigureAwait(false);
		}

		// Runs after the lock is released, so slow notification delivery does not block other
		// writes for this user.
		await _leaveNotificationSender.SendLeaveCreatedNotificationsAsync(savedLeave, _userAccessor.User.UserId, cancellationToken);

		return savedLeave;
	}

	/// <summary>
	/// Unlike CreateAsync, the approval status and approver are carried over unchanged; only dates,
	/// type and day fraction are replaced.
	/// </summary>
	public async Task<Leave> UpdateAsync(int leaveId, DateOnly from, DateOnly to, int typeId, DayFractionType dayFractionType, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(UpdateAsync)}");

		if (to < from)
		{
			throw new ArgumentException("From date is bigger than To date");
		}

		Leave leaveBefore;
		Leave leaveAfter;

		// Authorizes the Update operation, takes the owner's lock and, when a timestamp is given,
		// rejects a leave that changed since the client read it.
		using (var leaveLock = await LockLeaveForUpdateAsync(leaveId, timestamp, LeaveOperation.Update, cancellationToken).ConfigureAwait(false))
		{
			leaveBefore = leaveLock.Leave;
			// The record copy keeps the original Id, so the overlap check below ignores this
			// leave's own stored version.
			var updatedLeave = leaveBefore with
			{
				From = from,
				To = to,
				LeaveTypeId = typeId,
				DayFractionType = dayFractionType
			};

			// Checks the new date range against the owner's other leaves of any approval status.
			var leaveForDaysExists = await LeaveForDaysExists(updatedLeave, cancellationToken).ConfigureAwait(false);
			if (leaveForDaysExists)
			{
				// As in CreateAsync, an overlap yields null and leaves the stored leave untouched.
				return null!;
			}

			// Leave cancellation token here to not break the lock.
			leaveAfter = await _leaveDatabase.SaveAsync(updatedLeave, CancellationToken.None).ConfigureAwait(false);
		}

		// Send notifications
		await _leaveNotificationSender.SendLeaveUpdatedNotificationsAsync(leaveBefore, leaveAfter, _userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);

		// Notifications above receive both versions, read and saved while the lock was held.
		return leaveAfter;
	}

	/// <summary>
	/// Sets the status to DeleteRequested and stores the given approver; the approver is checked
	/// only when it differs from the current user.
	/// </summary>
	public async Task<Leave> RequestDelete(int leaveId, int approverId, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(RequestDelete)}");

		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.RequestDelete,
			newApprovalStatus: LeaveApprovalStatus.DeleteRequested,
			newApproverId: approverId,
			cancellationToken).ConfigureAwait(false);

		// Gets the leave as saved with its new status and approver.
		await _leaveNotificationSender.SendLeaveDeleteRequestedNotificationsAsync(leave, cancellationToken).ConfigureAwait(false);

		return leave;
	}

	/// <summary>
	/// Returns the leave to Approved; a null approver keeps the stored one.
	/// </summary>
	public async Task<Leave> CancelDeleteRequest(int leaveId, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(CancelDeleteRequest)}");

		// The timestamp is checked after the lock is taken, so a concurrent change to this leave
		// makes this fail with DBConcurrencyException.
		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.CancelDelete,
			newApprovalStatus: LeaveApprovalStatus.Approved,
			newApproverId: null,
			cancellationToken).ConfigureAwait(false);

		return leave;
	}

	/// <summary>
	/// The current user becomes the approver, which also skips the separate approver check in
	/// ExecuteLeaveOperationAsync.
	/// </summary>
	public async Task ApproveAsync(int leaveId, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(ApproveAsync)}");

		// Allowed operations decide whether the current user may approve; the status alone is not
		// checked here.
		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.Approve,
			newApprovalStatus: LeaveApprovalStatus.Approved,
			newApproverId: _userAccessor.User.UserId,
			cancellationToken).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveApprovedNotificationsAsync(leave, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Denying removes the leave: a null status makes ExecuteLeaveOperationAsync delete the row.
	/// </summary>
	public async Task DenyAsync(int leaveId, string approverNotes, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(DenyAsync)}");
		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.Deny,
			newApprovalStatus: default,
			newApproverId: default,
			cancellationToken).ConfigureAwait(false);

		// Gets the leave as it was before deletion, together with the approver's notes.
		await _leaveNotificationSender.SendLeaveDeclinedNotificationsAsync(leave, approverNotes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Rejecting a deletion request restores Approved and records the current user as approver.
	/// </summary>
	public async Task DenyDeleteAsync(int leaveId, string approverNotes, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(DenyDeleteAsync)}");
		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.DenyDelete,
			newApprovalStatus: LeaveApprovalStatus.Approved,
			newApproverId: _userAccessor.User.UserId,
			cancellationToken).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveDeleteDeniedNotificationsAsync(leave, approverNotes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Approving a deletion also deletes the row, using the same null-status path as DenyAsync.
	/// </summary>
	public async Task ApproveDeleteAsync(int leaveId, RandomSequence timestamp, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(ApproveDeleteAsync)}");
		var leave = await ExecuteLeaveOperationAsync(
			leaveId,
			timestamp,
			LeaveOperation.ApproveDelete,
			newApprovalStatus: default,
			newApproverId: default,
			cancellationToken).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveDeleteApprovedNotificationsAsync(leave, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A null timestamp skips the concurrency comparison, and no notification is sent.
	/// </summary>
	public async Task DeleteAsync(int leaveId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(DeleteAsync)}");
		await ExecuteLeaveOperationAsync(leaveId, null, LeaveOperation.Delete, default, default, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Checks only the token's EditContent right, skipping the allowed-operation rules, the
	/// per-user lock and notifications.
	/// </summary>
	public async Task ForceDeleteAsync(int leaveId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(ForceDeleteAsync)}");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);

		await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
	}

	/// <summary>
	/// Requires EditTeams and deletes leaves one by one outside the lock; cancellation partway
	/// leaves the earlier deletions in place.
	/// </summary>
	public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(DeleteAllForUserAsync)}");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Ids are collected up front so the deletes do not run against the sequence being
		// enumerated.
		var leaveIdsToDelete = leaves.Where(l => userId == l.UserId).Select(l => l.Id).ToArray();

		foreach (var leaveId in leaveIdsToDelete)
		{
			await _leaveDatabase.DeleteAsync(leaveId, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Uses the leave's own owner id, so the owner check in the private overload always passes
	/// here.
	/// </summary>
	public async Task<IReadOnlySet<LeaveOperation>> GetAllowedOperationsAsync(Leave leave, CancellationToken cancellationToken = default)
	{
		var operations = await GetAllowedOperationsAsync(leave, leave.UserId, cancellationToken).ConfigureAwait(false);
		return operations;
	}

	/// <summary>
	/// Batched form: users and EditLeave targets are loaded once for the whole list instead of once
	/// per leave as in the single-leave path.
	/// </summary>
	public async Task<IReadOnlyDictionary<int, IReadOnlySet<LeaveOperation>>> GetAllowedOperationsByLeaveIdAsync(IReadOnlyList<Leave> leaves, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(GetAllowedOperationsByLeaveIdAsync)}");

		var snapshot = _globalAppSettings.GetSnapshot();
		var approvalRequired = snapshot.GetLeaveApprovalRequired();

		// Distinct avoids querying the same owner more than once when a user has several leaves.
		var leaveUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(leaves.Select(l => l.UserId).Distinct().ToArray()), cancellationToken).ConfigureAwait(false);
		var editLeaveUsers = await _authorizationReader.GetTargetUsersForOperationAsync(AuthorizationUser.Create(_userAccessor.User), Operation.EditLeave, leaveUsers, cancellationToken).ConfigureAwait(false);
		var editLeaveUserIds = editLeaveUsers.Select(u => u.UserId).ToHashSet();

		var allowedOperationsByLeaveId = new Dictionary<int, IReadOnlySet<LeaveOperation>>();
		foreach (var leave in leaves)
		{
			// Add throws on a duplicate leave id, so the input list must not repeat a leave.
			allowedOperationsByLeaveId.Add(
				leave.Id,
				AllowedLeaveOperations.Get(
					_userAccessor.User.UserId,
					leave.UserId,
					snapshot.GetUsersCanSeeOtherUsersLeaves(),
					leave.ApprovalStatus,
					editLeaveUserIds.Contains(leave.UserId),
					await CanCurrentUserSkipApproval().ConfigureAwait(false),
					approvalRequired));
		}

		return allowedOperationsByLeaveId;
	}

	/// <summary>
	/// Holds the owner's lock for the whole method, covering both the approver check and the save
	/// or delete.
	/// </summary>
	private async Task<Leave> ExecuteLeaveOperationAsync(
		int leaveId,
		RandomSequence? timestamp,
		LeaveOperation operation,
		LeaveApprovalStatus? newApprovalStatus,
		int? newApproverId,
		CancellationToken cancellationToken)
	{
		using var leaveLock = await LockLeaveForUpdateAsync(leaveId, timestamp, operation, cancellationToken).ConfigureAwait(false);
		var leave = leaveLock.Leave;

		// Skipping the check when the new approver is the current user means an approving user is
		// not re-verified through a separately built token.
		if (newApproverId != null && newApproverId != _userAccessor.User.UserId)
		{
			await CheckApproverAsync(leave.UserId, newApproverId, cancellationToken).ConfigureAwait(false);
		}

		// A null status means deletion; the returned leave is the copy read under the lock, so
		// callers can still use it for notifications.
		if (newApprovalStatus == null)
		{
			await _leaveDatabase.DeleteAsync(leaveId, cancellationToken).ConfigureAwait(false);
			return leave;
		}

		var modifiedLeave = leave with
		{
			ApproverId = newApproverId ?? leave.ApproverId,
			ApprovalStatus = newApprovalStatus.Value,
		};

		var updatedLeave = await _leaveDatabase.SaveAsync(modifiedLeave, cancellationToken).ConfigureAwait(false);
		return updatedLeave;
	}

	/// <summary>
	/// Keeps the invariant that an approver is present exactly when approval is required, and that
	/// the approver can edit the owner's leaves.
	/// </summary>
	private async Task CheckApproverAsync(int leaveUserId, int? approverId, CancellationToken cancellationToken)
	{
		var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

		if (!isLeaveApprovalRequired)
		{
			if (approverId != null)
			{
				throw new InvalidOperationException("Approver is not allowed when leave approval is not required");
			}

			return;
		}

		if (approverId == null)
		{
			throw new InvalidOperationException("Approver is required when leave approval is required");
		}

		// Archived users are excluded, so naming an archived approver fails as not found.
		var approverQuery = UserDatabaseQuery.All.WithUserId(approverId.Value) with { IncludeArchived = false };
		// SingleOrDefault also throws if the query returns more than one user for the id.
		var approver = (await _userDatabase.GetAsync(approverQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault()
			?? throw new InvalidOperationException($"User {approverQuery.UserIds!.Single()} not found");

		// The approver's own rights are evaluated, not the current user's, by building a token for
		// the approver.
		var approverToken = await _authorizationReader.CreateAuthorizationTokenAsync(AuthorizationUser.Create(approver), cancellationToken).ConfigureAwait(false);

		await _authorizationReader.AssertAuthorizedAsync(approverToken, leaveUserId, Operation.EditLeave, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Passes false for the fourth LeaveQuery argument and excludes a leave with the same Id, so an
	/// update never conflicts with its own stored version.
	/// </summary>
	private async Task<bool> LeaveForDaysExists(Leave leave, CancellationToken cancellationToken)
	{
		var leaves = await GetAsync(new LeaveQuery([leave.UserId], leave.From, leave.To, false), cancellationToken).ConfigureAwait(false);
		return leaves.Any(l => l.Id != leave.Id);
	}

	/// <summary>
	/// Returns a handle that owns the lock; callers must dispose it, and the leave it carries was
	/// read while the lock was held.
	/// </summary>
	private async Task<LeaveLock> LockLeaveForUpdateAsync(int leaveId, RandomSequence? timestamp, LeaveOperation leaveOperation, CancellationToken cancellationToken)
	{
		// Check early
		if (!_userAccessor.HasValue)
		{
			throw new InvalidOperationException("Request user not set");
		}

		Leave leave;
		// Local function to get leave
		async Task<Leave> GetLeaveAsync()
		{
			// Both reads go through the public lookup, so a missing leave and a changed timestamp
			// are checked on each read.
			var l = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

			if (l == null)
			{
				throw new InvalidOperationException($"Leave with id {leaveId} was not found");
			}

			// Assert optimistic concurrency if timestamp is provided
			if (timestamp != null && !l.Timestamp.Equals(timestamp))
			{
				throw new DBConcurrencyException($"Leave with id {l.Id} was already updated");
			}

			return l;
		}

		// First get leave and check that caller can see it
		leave = await GetLeaveAsync().ConfigureAwait(false);
		// Authorization happens before locking, so unauthorized callers never wait on or hold the
		// owner's lock.
		await AssertOperationAllowedAsync(leave, leaveOperation, cancellationToken);

		// Lock leave and ensure that it hasn't been updated since the last read
		var leaveLock = await _updateLockWithKey.LockAsync(leave.UserId.ToString(), cancellationToken).ConfigureAwait(false);
		try
		{
			// Ensure that the leave hasn't been updated since the last read
			leave = await GetLeaveAsync().ConfigureAwait(false);
			return new LeaveLock(leave, leaveLock);
		}
		catch
		{
			// Releases the lock if the re-read throws, because no LeaveLock exists yet to release
			// it.
			leaveLock.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Pairs the leave read under the lock with the lock handle; disposing it releases the lock and
	/// has no other effect.
	/// </summary>
	private class LeaveLock : IDisposable
	{
		private readonly IDisposable _leaveLock;

		public Leave Leave { get; }

		public LeaveLock(Leave leave, IDisposable leaveLock)
		{
			_leaveLock = leaveLock;
			Leave = leave;
		}

		public void Dispose()
		{
			_leaveLock.Dispose();
		}
	}


	/// <summary>
	/// Takes the owner id from the leave itself, so this overload cannot be used for a leave that
	/// does not exist yet.
	/// </summary>
	private async Task AssertOperationAllowedAsync(Leave leave, LeaveOperation operation, CancellationToken cancellationToken)
	{
		await AssertOperationAllowedAsync(leave, leave.UserId, operation, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The message includes the leave id, status, owner id and current user id; id and status print
	/// empty when leave is null.
	/// </summary>
	private async Task AssertOperationAllowedAsync(Leave? leave, int leaveUserId, LeaveOperation operation, CancellationToken cancellationToken)
	{
		var allowedOperations = await GetAllowedOperationsAsync(leave, leaveUserId, cancellationToken).ConfigureAwait(false);
		if (!allowedOperations.Contains(operation))
		{
			throw new InvalidOperationException($"Operation {operation} is not allowed for leave {leave?.Id} with status {leave?.ApprovalStatus}. " +
			                                    $"Leave user ID is {leaveUserId}, current user ID is {_userAccessor.User.UserId}.");
		}
	}

	/// <summary>
	/// Shared by creation and the single-leave public overload; it evaluates permissions for one
	/// owner using the current user's token.
	/// </summary>
	private async Task<IReadOnlySet<LeaveOperation>> GetAllowedOperationsAsync(Leave? leave, int leaveUserId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task($"{nameof(LeaveService)}.{nameof(GetAllowedOperationsAsync)}");

		// When a leave is given, its owner must equal leaveUserId; for a create no leave exists
		// and the check is skipped.
		leave?.UserId.MustBe(leaveUserId);

		var snapshot = _globalAppSettings.GetSnapshot();

		var approvalRequired = snapshot.GetLeaveApprovalRequired();

		var editLeaveAuthorized = await _authorizationReader.IsAuthorizedAsync(_authorizationTokenAccessor.Token, leaveUserId, Operation.EditLeave, cancellationToken).ConfigureAwait(false);

		// A null approval status is what lets the allowed-operation rules treat a not-yet-created
		// leave differently from a stored one.
		var possibleOperations = AllowedLeaveOperations.Get(
			_userAccessor.User.UserId,
			leaveUserId,
			snapshot.GetUsersCanSeeOtherUsersLeaves(),
			leave?.ApprovalStatus,
			editLeaveAuthorized,
			await CanCurrentUserSkipApproval().ConfigureAwait(false),
			approvalRequired);
		return possibleOperations;
	}
}
