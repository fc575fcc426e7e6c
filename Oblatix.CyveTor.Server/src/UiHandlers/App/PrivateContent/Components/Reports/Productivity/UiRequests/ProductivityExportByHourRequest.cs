/*
 * Holds the date range, team, users, day and hour filters, grouping and export type of a
 * user-access request whose response is a FileStreamResult.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

[UiRequest(UiRequestAccess.User)]
public record ProductivityExportByHourRequest(
	DateOnly From,
	DateOnly To,
	int? TeamId,
	string[] UserIds,
	string DaysOfWeek,
	string HoursOfDay,
	int? GroupByTime,
	string ExportType,
	int GroupBy) : IRequest<FileStreamResult>;
