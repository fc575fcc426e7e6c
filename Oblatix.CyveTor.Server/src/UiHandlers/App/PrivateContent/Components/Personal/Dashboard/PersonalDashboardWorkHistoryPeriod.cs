/*
 * Period that the personal dashboard work history shows: a week or a month.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardWorkHistoryPeriod
{
	Week,
	Month,
}
