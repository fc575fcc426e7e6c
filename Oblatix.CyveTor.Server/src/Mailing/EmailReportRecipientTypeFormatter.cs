/*
 * Converts the recipient type between its stored string, the mailing enum and the UI model enum.
 * Personal is the only value mapped. In every method, null comes back as null, and any other value
 * throws ArgumentOutOfRangeException.
 */
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

namespace Oblatix.CyveTor.Server.Mailing;

public class EmailReportRecipientTypeFormatter {
	/// <summary>
	/// This is a mutable public static field, not a const. FormatEmailReportRecipientType writes
	/// its value, but ParseEmailReportRecipientType matches nameof(Personal), so the two round-trip
	/// only while it still holds "Personal".
	/// </summary>
	public static string PersonalEmailReportRecipientType = "Personal";

	public static string? FormatEmailReportRecipientType(EmailReportRecipientType? reportSettingsType) {
		return reportSettingsType switch {
			EmailReportRecipientType.Personal => PersonalEmailReportRecipientType,
			null => null,
			_ => throw new ArgumentOutOfRangeException(nameof(reportSettingsType), reportSettingsType, null)
		};
	}

	/// <summary>
	/// String arms use ordinal, case-sensitive matching, so "personal" or " Personal" throws.
	/// </summary>
	public static EmailReportRecipientType? ParseEmailReportRecipientType(string? reportSettingsType) {
		return reportSettingsType switch {
			nameof(EmailReportRecipientType.Personal) => EmailReportRecipientType.Personal,
			null => null,
			_ => throw new ArgumentOutOfRangeException(nameof(reportSettingsType), reportSettingsType, null)
		};
	}

	public static EmailReportRecipientType? FromResponseEnum(EmailReportRecipientTypeModel? reportSettingsType) {
		return reportSettingsType switch {
			EmailReportRecipientTypeModel.Personal => EmailReportRecipientType.Personal,
			null => null,
			_ => throw new ArgumentOutOfRangeException(nameof(reportSettingsType), reportSettingsType, null)
		};
	}
	public static EmailReportRecipientTypeModel? ToResponseEnum(EmailReportRecipientType? reportSettingsType) {
		return reportSettingsType switch {
			EmailReportRecipientType.Personal => EmailReportRecipientTypeModel.Personal,
			null => null,
			_ => throw new ArgumentOutOfRangeException(nameof(reportSettingsType), reportSettingsType, null)
		};
	}
}
