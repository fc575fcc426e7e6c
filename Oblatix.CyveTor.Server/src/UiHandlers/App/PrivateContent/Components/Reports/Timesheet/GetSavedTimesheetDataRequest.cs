/*
 * Declares an admin-only parameterless request whose response carries the mailing flag plus saved
 * timesheets and saved timesheet email reports.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

[UiRequest(UiRequestAccess.Admin)]
public record GetSavedTimesheetDataRequest : IRequest<GetSavedTimesheetDataResponse>;
public record GetSavedTimesheetDataResponse(
	bool MailingEnabled,
	SavedTimesheetModel[] SavedTimesheets,
	SavedTimesheetEmailReportModel[] SavedTimesheetEmailReports
);
