/*
 * Filter for a categories report: a date range, a set of user ids or an optional team id, and
 * day-of-week and hour-of-day filters given as strings.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public interface ICategoriesRequest
{
	DateOnly From { get; }
	DateOnly To { get; }
	string[] UserIds { get; }
	int? TeamId { get; }
	string DaysOfWeek { get; }
	string HoursOfDay { get; }
}
