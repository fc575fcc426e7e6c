/*
 * Carries one edited email report from the administration UI: recipients, selected periods, start
 * time, report type and overtime threshold. Handling it yields Unit, so no data comes back.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Private)]
public record SaveEmailReportRequest(
	string MailReportId,
	EmailReportRecipientTypeModel? Type,
	int? TeamId,
	int? UserId,
	string[] Recipients,
	int[] RecipientIds,
	bool IsDailySelected,
	bool IsWeeklySelected,
	bool IsMonthlySelected,
	bool IsAnnualSelected,
	string StartTime,
	EmailReportTypeModel EmailReportType,
	int OvertimeThreshold) : IRequest<Unit>;
