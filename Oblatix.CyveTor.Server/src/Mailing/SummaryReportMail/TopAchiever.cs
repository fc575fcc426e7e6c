/*
 * Holds a name with an optional whole-number value for summary-report mail.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class TopAchiever
{
    public string Name { get; set; }

    public long? Value { get; set; }
}
