/*
 * Works out which leave operations the current user may perform on a leave, based on ownership,
 * whether others' leaves are visible, the leave's approval status and the user's edit rights. A
 * null status is handled first with the creation options. When approval is not required, owners
 * and editors get Update, Delete and View whatever the status. Otherwise the status picks the
 * approval-workflow operations.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public static class AllowedLeaveOperations
{
	public static IReadOnlySet<LeaveOperation> Get(
		int currentUserId,
		int leaveUserId,
		bool usersCanSeeOtherUsersLeaves,
		LeaveApprovalStatus? leaveApprovalStatus,
		bool isCurrentUserAuthorizedForEditLeave,
		bool canSkipApproval,
		bool approvalRequired)
	{
		// Edit rights over one's own leave count only with canSkipApproval, so user 5 viewing user
		// 5's pending leave without it gets Delete and View, not Approve.
		isCurrentUserAuthorizedForEditLeave = isCurrentUserAuthorizedForEditLeave && (canSkipApproval || currentUserId != leaveUserId);

		return Impl().ToHashSet();

		IEnumerable<LeaveOperation> Impl()
		{
			// A null status is the case before any leave exists, so only Create and View can
			// apply.
			if (leaveApprovalStatus is null)
			{
				if (currentUserId == leaveUserId || isCurrentUserAuthorizedForEditLeave)
				{
					yield return LeaveOperation.Create;
					yield return LeaveOperation.View;
				}
				else if (usersCanSeeOtherUsersLeaves) yield return LeaveOperation.View;
				yield break;
			}

			if (!approvalRequired)
			{
				if (currentUserId == leaveUserId || isCurrentUserAuthorizedForEditLeave)
				{
					yield return LeaveOperation.Update;
					yield return LeaveOperation.Delete;
					yield return LeaveOperation.View;
				}
				else if (usersCanSeeOtherUsersLeaves) yield return LeaveOperation.View;
				yield break;
			}

			switch (leaveApprovalStatus)
			{
				case LeaveApprovalStatus.Approved:
				case LeaveApprovalStatus.NotRequired:
					// Because of the narrowing above, an owner reaching this branch can also skip
					// approval.
					if (isCurrentUserAuthorizedForEditLeave)
					{
						if (currentUserId == leaveUserId) yield return LeaveOperation.Update;
						yield return LeaveOperation.Delete;
						yield return LeaveOperation.View;
					}
					else if (currentUserId == leaveUserId)
					{
						yield return LeaveOperation.RequestDelete;
						yield return LeaveOperation.View;
					}
					else if (usersCanSeeOtherUsersLeaves) yield return LeaveOperation.View;
					break;

				// Unlike the other statuses, a pending leave gives other viewers nothing even when
				// usersCanSeeOtherUsersLeaves is set.
				case LeaveApprovalStatus.Pending:
					if (isCurrentUserAuthorizedForEditLeave)
					{
						yield return LeaveOperation.Approve;
						yield return LeaveOperation.Deny;
						yield return LeaveOperation.View;
					}
					else if (currentUserId == leaveUserId)
					{
						yield return LeaveOperation.Delete;
						yield return LeaveOperation.View;
					}
					break;

				// Statuses not listed in this switch yield an empty set.
				case LeaveApprovalStatus.DeleteRequested:
					if (isCurrentUserAuthorizedForEditLeave)
					{
						yield return LeaveOperation.ApproveDelete;
						yield return LeaveOperation.DenyDelete;
						yield return LeaveOperation.View;
					}
					else if (currentUserId == leaveUserId)
					{
						yield return LeaveOperation.CancelDelete;
						yield return LeaveOperation.View;
					}
					else if (usersCanSeeOtherUsersLeaves) yield return LeaveOperation.View;
					break;
			}
		}
	}
}
