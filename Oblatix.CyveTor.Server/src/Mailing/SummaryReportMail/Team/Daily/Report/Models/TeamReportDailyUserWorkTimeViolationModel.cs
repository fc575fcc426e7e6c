/*
 * Turns one team member's work-time violation into display strings for the daily team report mail,
 * using the caller's decimal separator and the app's time-span formats.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyUserWorkTimeViolationModel(string DisplayName, string WorkTime, string ExpectedWorkTime, string Difference)
{
	public static TeamReportDailyUserWorkTimeViolationModel Create(
		TeamReportUserWorkTimeViolations violation,
		string decimalSeparator)
	{
		// The positional flags are passed as they stand; the difference reuses these options with
		// only Format changed to Duration through a with-expression copy.
		var options = new FormatTimeSpanOptions(
			decimalSeparator,
			Shared.AppSettings.TimeSpanFormat.Time,
			null,
			false,
			false,
			true,
			true);

		return new TeamReportDailyUserWorkTimeViolationModel(
			violation.DisplayName,
			violation.ActualWorkTime.ToTimeSpanString(options),
			violation.ExpectedWorkTime.ToTimeSpanString(options),
			violation.Difference.ToTimeSpanString(options with
			{
				Format = Shared.AppSettings.TimeSpanFormat.Duration
			}));
	}
}
