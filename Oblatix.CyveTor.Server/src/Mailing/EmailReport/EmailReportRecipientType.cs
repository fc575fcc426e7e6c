using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

/// <summary>
/// Who gets a report: Personal sends each user their own report; null means the listed recipients.
/// </summary>
public enum EmailReportRecipientType
{
    Personal,
}

public static class EmailReportRecipientTypeExtensions
{
    public static EmailReportRecipientTypeModel? ToResponseEnum(this EmailReportRecipientType? recipientType) =>
        EmailReportRecipientTypeFormatter.ToResponseEnum(recipientType);
}
