/*
 * Returns one email report, chosen by id, to the administration UI once the caller's permission to
 * edit email report settings is checked. The handler reads a settings snapshot and converts every
 * configured report through EmailReportModelFactory. It then picks the model whose Id matches the
 * request.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Private)]
public record GetMailReportRequest(string MailReportId) : IRequest<GetMailReportResponse>;

public record GetMailReportResponse(EmailReportModel EmailReport);

public class GetMailReportRequestHandler : IRequestHandler<GetMailReportRequest, GetMailReportResponse>
{
	private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _appSettings;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly EmailReportModelFactory _emailReportModelFactory;

	public GetMailReportRequestHandler(
		Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings appSettings,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		EmailReportModelFactory emailReportModelFactory)
	{
		_appSettings = appSettings;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_emailReportModelFactory = emailReportModelFactory;
	}

	public async Task<GetMailReportResponse> Handle(GetMailReportRequest request, CancellationToken cancellationToken)
	{
		// The check runs before any settings or users are read.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

		var mailReports = new EmailReportsSettings(_appSettings.GetSnapshot()).MailReports;
		var mailReportModels = await _emailReportModelFactory.CreateModelsAsync(mailReports, cancellationToken);
		// When no model has the requested id, SingleOrDefault returns null, and that null is put
		// into the response unchanged. It throws if two models share the id. Reports whose
		// conversion returned null are already gone, so they can never match here.
		var mailReportModel = mailReportModels.SingleOrDefault(r => r.Id == request.MailReportId);

		return new GetMailReportResponse(mailReportModel);
	}
}
