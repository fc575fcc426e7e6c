/*
 * UI model of three email report kinds: a summary, required presence violations, and overtime
 * violations.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public enum EmailReportTypeModel
{
	Summary,		
	RequiredPresenceViolations,		
	OvertimeViolations,		
}
