/*
 * One report row: a group's id and name with optional work-time and work-day totals.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours;

public record TotalHoursItem(string GroupId, string GroupName, int? TotalWorkTime, int? TotalWorkDays);
