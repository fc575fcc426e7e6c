using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

public enum EmailReportType
{
    Summary,
    OvertimeViolations,
    RequiredPresenceViolations,
}

public static class EmailReportTypeExtensions
{
    public static EmailReportTypeModel ToResponseEnum(this EmailReportType reportType) =>
        EmailReportTypeFormatter.ToResponseEnum(reportType);
}
