/*
 * Gathers the current user's saved timesheet screen data. It reads the settings snapshot once for
 * the mailing flag and the email report definitions, loads the timesheets owned by the current
 * user, and maps both into UI models for a single response.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timesheets;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

public class GetSavedTimesheetDataRequestHandler(
	GlobalAppSettings appSettings,
	ITimesheetDatabase timesheetDatabase,
	IUserAccessor userAccessor)
	: IRequestHandler<GetSavedTimesheetDataRequest, GetSavedTimesheetDataResponse>
{
	public async Task<GetSavedTimesheetDataResponse> Handle(GetSavedTimesheetDataRequest request,
		CancellationToken cancellationToken)
	{
		var snapshot = appSettings.GetSnapshot();

		// When no email reports are configured, the null-conditional keeps this array null, and it
		// is then sent as an empty array in the response.
		SavedTimesheetEmailReportModel[] savedTimesheetEmailReports = snapshot.GetEmailTimesheetReports()
			?.Select(SavedTimesheetEmailReportModel.Create)
			.ToArray();

		// The owner id comes from the signed-in user, so only that user's timesheets are returned.
		SavedTimesheetModel[] savedTimesheets = (await timesheetDatabase
				.GetAllByOwnerIdAsync(userAccessor.User.UserId, cancellationToken)
				.ConfigureAwait(false))
			.Select(SavedTimesheetModel.Create)
			.ToArray();

		return new GetSavedTimesheetDataResponse(
			snapshot.GetMailingEnabled(),
			savedTimesheets,
			savedTimesheetEmailReports ?? []);
	}
}
