/*
 * Prepares untagged time for the mail as a formatted string plus a link, formatting the time span
 * with the caller's decimal separator.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailUntaggedTimeModel(string UntaggedTime, string Url)
{
    public static PersonalReportDailyMailUntaggedTimeModel Create(PersonalReportUntaggedTime untaggedTime, string url, string decimalSeparator)
    {
        FormatTimeSpanOptions options = new FormatTimeSpanOptions(decimalSeparator);
        // A null Time becomes an empty string instead of throwing.
        return new PersonalReportDailyMailUntaggedTimeModel(untaggedTime.Time?.ToTimeSpanString(options) ?? "", url);
    }
}
