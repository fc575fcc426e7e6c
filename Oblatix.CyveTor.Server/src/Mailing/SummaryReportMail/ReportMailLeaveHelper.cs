/*
 * Leave data is left out for Daily and Monthly periods and included for every other period.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public static class ReportMailLeaveHelper
{
    public static bool IncludeLeaveInReport(MailReportPeriod period) => period switch
    {
        MailReportPeriod.Daily or MailReportPeriod.Monthly => false,
        _ => true
    };
}
