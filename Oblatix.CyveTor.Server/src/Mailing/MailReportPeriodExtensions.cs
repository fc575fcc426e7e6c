/*
 * Maps each report period kind onto its mailing date range type: annual to year, monthly to month,
 * weekly to week and daily to day. Any other value throws ArgumentException.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public static class MailReportPeriodExtensions
{
    public static MailingDateRangeType ToMailingDateRangeType(this MailReportPeriod period)
    {
        return period switch
        {
            MailReportPeriod.Annual => MailingDateRangeType.Year,
            MailReportPeriod.Monthly => MailingDateRangeType.Month,
            MailReportPeriod.Weekly => MailingDateRangeType.Week,
            MailReportPeriod.Daily => MailingDateRangeType.Day,
            _ => throw new ArgumentException("Mail type not recognized.")
        };
    }
}
