namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// How the current period's value compares with the previous period's.
/// </summary>
public enum ComparisonResult
{
    Equal,
    Smaller,
    Bigger,
}
