/*
 * Filter for a productivity report, with the same members as the categories request: a date range,
 * user ids or an optional team id, and day and hour filters as strings.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public interface IProductivityRequest
{
	DateOnly From { get; }
	DateOnly To { get; }
	string[] UserIds { get; }
	int? TeamId { get; }
	string DaysOfWeek { get; }
	string HoursOfDay { get; }
}
