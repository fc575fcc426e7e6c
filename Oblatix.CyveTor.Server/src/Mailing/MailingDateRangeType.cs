namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// How a mail writes the date range it covers (see DateRangeHelper).
/// </summary>
public enum MailingDateRangeType
{
    Day,
    Week,
    Month,
    Year,
    Custom,
}
