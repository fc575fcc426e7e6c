/*
 * Formats actual, expected and difference work times as hour-minute strings with the caller's
 * decimal separator. It also derives two flags that the template uses for the sign and for whether
 * a target exists.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportWorkTimeViolationsModel(
    string ActualWorkTime,
    string ExpectedWorkTime,
    string Difference,
    bool IsDifferenceNegative,
    bool IsOverTimeDefined
)
{
    public static PersonalReportWorkTimeViolationsModel Create(PersonalReportWorkTimeViolations violations, string decimalSeparator)
    {
        var formatOptions = new FormatTimeSpanOptions(decimalSeparator, TimeSpanFormat.HoursMinutes, null, false, false, true, true);

        return new PersonalReportWorkTimeViolationsModel
        (
            ActualWorkTime: violations.ActualWorkTime.ToTimeSpanString(formatOptions),
            ExpectedWorkTime: violations.ExpectedWorkTime.ToTimeSpanString(formatOptions),
            Difference: violations.Difference.ToTimeSpanString(formatOptions with { Format = TimeSpanFormat.HoursMinutesSign }),
            IsDifferenceNegative: violations.Difference < TimeSpanSeconds.Zero,
            IsOverTimeDefined: violations.ExpectedWorkTime > TimeSpanSeconds.Zero
        );
    }
}
