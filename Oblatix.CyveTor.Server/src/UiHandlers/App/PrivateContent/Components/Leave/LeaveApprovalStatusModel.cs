/*
 * Approval status of leave: approved, not required, pending, or deletion requested.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum LeaveApprovalStatusModel
{
	Approved,
	NotRequired,
	Pending,
	DeleteRequested,
}
