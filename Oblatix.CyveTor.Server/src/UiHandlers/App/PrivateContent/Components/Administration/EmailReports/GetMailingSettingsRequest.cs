/*
 * Gives the administration email reports page everything it needs in one response: whether mailing
 * is enabled, every configured report as a display model, and user and team data for the recipient
 * picker. The handler first checks that the caller may edit email report settings and then loads
 * the picker data. After that it builds the settings from one snapshot, so the enabled flag and
 * the report list reflect the same state.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Private)]
public record GetMailingSettingsRequest : IRequest<GetMailingSettingsResponse>;

public record GetMailingSettingsResponse(
	bool MailingEnabled,
	EmailReportModel[] MailReports,
	UserPickerModel UserPickerData);

public class GetMailingSettingsRequestHandler : IRequestHandler<GetMailingSettingsRequest, GetMailingSettingsResponse>
{
	private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _appSettings;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly UserPickerUsersAndTeamsProvider _userPickerUsersAndTeamsProvider;
	private readonly EmailReportModelFactory _emailReportModelFactory;

	public GetMailingSettingsRequestHandler(
		Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings appSettings,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		UserPickerUsersAndTeamsProvider userPickerUsersAndTeamsProvider,
		EmailReportModelFactory emailReportModelFactory)
	{
		_appSettings = appSettings;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userPickerUsersAndTeamsProvider = userPickerUsersAndTeamsProvider;
		_emailReportModelFactory = emailReportModelFactory;
	}

	public async Task<GetMailingSettingsResponse> Handle(
		GetMailingSettingsRequest request,
		CancellationToken cancellationToken)
	{
		// Runs first, so no picker, user or report data is loaded before the permission is
		// checked.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

		// Only this await uses ConfigureAwait(false). The later await on the factory resumes with
		// default context behaviour.
		var userPickerData = await _userPickerUsersAndTeamsProvider.Get(cancellationToken)
			.ConfigureAwait(continueOnCapturedContext: false);

		// One snapshot feeds both MailingEnabled and MailReports, which keeps the two consistent
		// within a single request.
		var settings = new EmailReportsSettings(_appSettings.GetSnapshot());
		var mailingEnabled = settings.MailingEnabled;
		var mailReportModels = await _emailReportModelFactory.CreateModelsAsync(settings.MailReports, cancellationToken);

		return new GetMailingSettingsResponse(mailingEnabled, mailReportModels, userPickerData);
	}
}
