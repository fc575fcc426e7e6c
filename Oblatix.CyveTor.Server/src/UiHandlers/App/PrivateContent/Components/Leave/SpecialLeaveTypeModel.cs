/*
 * UI model of the special leave types; AnnualLeave is its only member.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public enum SpecialLeaveTypeModel
{
	AnnualLeave,
}
