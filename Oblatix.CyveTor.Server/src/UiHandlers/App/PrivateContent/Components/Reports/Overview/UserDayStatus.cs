/*
 * Seven explicitly numbered statuses a user's day can have in the overview report, from present to
 * overtime violation.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

public enum UserDayStatus
{
	Present = 0,
	Absent = 1,
	Away = 2,
	Leave = 3,
	LateArrival = 4,
	EarlyLeave = 5,
	OvertimeViolation = 6,
}
