/*
 * Six statuses a day in the personal dashboard work history can have, including leave, unknown and
 * no status.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardWorkHistoryType
{
	ExpectedWorktimeAchieved,
	ExpectedWorktimeNotAchieved,
	Unknown,
	Leave,
	NotInsideFirstActiveTime,
	NoStatus
}
