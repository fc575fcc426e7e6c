/*
 * Formats a team member's work-time violation for the mail, turning the actual time, the expected
 * time and their difference into text that uses the caller's decimal separator.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeUserWorkTimeViolationModel(string DisplayName, string WorkTime, string ExpectedWorkTime, string Difference)
{
    /// <summary>
    /// The result is the Daily.Report model record, not this record type, and its four strings are
    /// filled in the same order.
    /// </summary>
    public static Daily.Report.Models.TeamReportDailyUserWorkTimeViolationModel Create(TeamReportWorkTimeViolations violation, string decimalSeparator)
    {
        // Actual and expected times use hour-minute-second format. The difference reuses these
        // options through a with-copy that changes only the format to hour-minute, so all three
        // values keep the same separator.
        var baseOptions = new FormatTimeSpanOptions(decimalSeparator, Shared.AppSettings.TimeSpanFormat.HourMinuteSecond);
        return new Daily.Report.Models.TeamReportDailyUserWorkTimeViolationModel(
            violation.DisplayName,
            violation.ActualWorkTime.ToTimeSpanString(baseOptions),
            violation.ExpectedWorkTime.ToTimeSpanString(baseOptions),
            violation.Difference.ToTimeSpanString(baseOptions with { Format = Shared.AppSettings.TimeSpanFormat.HourMinute }));
    }
}
