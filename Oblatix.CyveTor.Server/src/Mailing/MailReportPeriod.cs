namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// How often a report mail is sent, and so which period it covers.
/// </summary>
public enum MailReportPeriod
{
    Daily,
    Weekly,
    Monthly,
    Annual,
}
