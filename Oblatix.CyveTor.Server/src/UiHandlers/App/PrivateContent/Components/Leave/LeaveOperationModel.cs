/*
 * Ten operations on leave, covering create, view, update and delete, approval and denial, and the
 * request-to-delete workflow.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum LeaveOperationModel
{
	Create,
	View,
	Update,
	Delete,
	Approve,
	Deny,
	RequestDelete,
	CancelDelete,
	ApproveDelete,
	DenyDelete,
}
