/*
 * Converts the email report type between stored strings, the mailing enum and the UI model enum.
 * It covers Summary, OvertimeViolations and RequiredPresenceViolations. Stored strings are the
 * enum member names, so FormatMailReportType and ParseMailReportType round-trip. No method here
 * returns null, and unknown values throw ArgumentOutOfRangeException.
 */
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

namespace Oblatix.CyveTor.Server.Mailing;

public class EmailReportTypeFormatter {
	public static string FormatMailReportType(EmailReportType reportType) {
		return reportType switch {
			EmailReportType.Summary => nameof(EmailReportType.Summary),
			EmailReportType.OvertimeViolations => nameof(EmailReportType.OvertimeViolations),
			EmailReportType.RequiredPresenceViolations => nameof(EmailReportType.RequiredPresenceViolations),
			_ => throw new ArgumentOutOfRangeException(nameof(reportType), reportType, null)
		};
	}

	/// <summary>
	/// A null string parses as Summary, so a missing stored value reads as a summary report. Text
	/// that differs in case or spelling throws.
	/// </summary>
	public static EmailReportType ParseMailReportType(string? reportType) {
		return reportType switch {
			nameof(EmailReportType.Summary) => EmailReportType.Summary,
			nameof(EmailReportType.OvertimeViolations) => EmailReportType.OvertimeViolations,
			nameof(EmailReportType.RequiredPresenceViolations) => EmailReportType.RequiredPresenceViolations,
			null => EmailReportType.Summary,
			_ => throw new ArgumentOutOfRangeException(nameof(reportType), reportType, null)
		};
	}

	/// <summary>
	/// The parameter is nullable, but null has no arm of its own. It falls to the discard and
	/// throws, rather than defaulting to Summary the way ParseMailReportType does.
	/// </summary>
	public static EmailReportType FromResponseEnum(EmailReportTypeModel? reportType) {
		return reportType switch {
			EmailReportTypeModel.Summary => EmailReportType.Summary,
			EmailReportTypeModel.OvertimeViolations => EmailReportType.OvertimeViolations,
			EmailReportTypeModel.RequiredPresenceViolations => EmailReportType.RequiredPresenceViolations,
			_ => throw new ArgumentOutOfRangeException(nameof(reportType), reportType, null)
		};
	}

	public static EmailReportTypeModel ToResponseEnum(EmailReportType reportType) {
		return reportType switch {
			EmailReportType.Summary => EmailReportTypeModel.Summary,
			EmailReportType.OvertimeViolations => EmailReportTypeModel.OvertimeViolations,
			EmailReportType.RequiredPresenceViolations => EmailReportTypeModel.RequiredPresenceViolations,
			_ => throw new ArgumentOutOfRangeException(nameof(reportType), reportType, null)
		};
	}
}
