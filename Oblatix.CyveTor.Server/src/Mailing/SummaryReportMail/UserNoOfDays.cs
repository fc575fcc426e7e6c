/*
 * Pairs a name with a whole-number count of days for summary-report mail.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class UserNoOfDays
{
    public string Name { get; set; }

    public int NoOfDays { get; set; }
}
