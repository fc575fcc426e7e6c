/*
 * UI model of the types of email report recipient; Personal is its only member.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public enum EmailReportRecipientTypeModel
{
	Personal,
}
